/*
 * Reads the display name of the active Windows power plan through PowrProf. GetActivePowerPlanName
 * fetches the active scheme GUID, then ReadFriendlyName asks for that scheme's name in a native
 * buffer and turns it into a managed string.
 */
using System;
using System.Runtime.InteropServices;

namespace LorreTo.Helpers
{
	public static class Win32Helper
	{
		[DllImport("PowrProf.dll")]
		public static extern uint PowerGetActiveScheme(IntPtr UserRootPowerKey,
			ref IntPtr ActivePolicyGuid);

		[DllImport("PowrProf.dll")]
		public static extern uint PowerReadFriendlyName(IntPtr RootPowerKey,
			ref Guid SchemeGuid,
			IntPtr SubGroupOfPowerSettingGuid,
			IntPtr PowerSettingGuid,
			IntPtr Buffer,
			ref uint BufferSize);

		private static string ReadFriendlyName(Guid schemeGuid)
		{
			// The 1024-byte buffer receives the UTF-16 name, and PtrToStringUni reads up to its
			// terminating null. The finally frees the buffer even if marshalling throws.
			uint sizeName = 1024;
			var pName = Marshal.AllocHGlobal((int)sizeName);

			try
			{
				PowerReadFriendlyName(IntPtr.Zero, ref schemeGuid, 
				                                 IntPtr.Zero, IntPtr.Zero, 
				                                 pName, ref sizeName);

				return Marshal.PtrToStringUni(pName);
			}
			finally
			{
				Marshal.FreeHGlobal(pName);
			}
		}

		public static string GetActivePowerPlanName () {
			var pActiveSchemeGuid = IntPtr.Zero;
            // The API allocates the GUID that this pointer refers to. It is copied out by value
            // below, then freed (FreeHGlobal is LocalFree).
            PowerGetActiveScheme(IntPtr.Zero, ref pActiveSchemeGuid);
			var activeSchemeGuid =
							(Guid)Marshal.PtrToStructure(pActiveSchemeGuid, typeof(Guid));
			Marshal.FreeHGlobal(pActiveSchemeGuid);

			return ReadFriendlyName(activeSchemeGuid);
		}
	}
}
