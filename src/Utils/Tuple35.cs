namespace LorreTo.Utils
{
	/// <summary>
	/// The non-generic base of the one-item holder.
	/// </summary>
	public abstract class Tuple35
	{
	}

	/// <summary>
	/// Mutable one- and two-item holders with settable items.
	/// </summary>
	public class Tuple35<T1> : Tuple35
	{
		public T1 Item1 { get; set; }

		public Tuple35(T1 Item1)
		{
			this.Item1 = Item1;
		}
	}

	public class Tuple35<T1, T2>
	{
		public T1 Item1 { get; set; }

		public T2 Item2 { get; set; }

		public Tuple35(T1 Item1, T2 Item2)
		{
			this.Item1 = Item1;
			this.Item2 = Item2;
		}
	}
}
