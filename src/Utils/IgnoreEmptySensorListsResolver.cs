/*
 * A Newtonsoft.Json contract resolver that skips each List<SensorInfo> property when it is null or
 * empty, so serialized hardware records carry only the sensor kinds they actually have.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using LorreTo.Model;

namespace LorreTo.Utils
{
	internal class IgnoreEmptySensorListsResolver : DefaultContractResolver
	{
		protected override IList<JsonProperty> CreateProperties(Type i_Type, MemberSerialization i_MemberSerialization)
		{
			var properties = base.CreateProperties(i_Type, i_MemberSerialization);

			foreach (var prop in properties.Where(i_Prop => i_Prop.PropertyType == typeof(List<SensorInfo>)))
			{
				prop.ShouldSerialize = i_Obj =>
				{
					// Reads the value by reflection on the declared type using the property name.
					// For example, a CpuInfo with no fan sensors serializes without Fans.
					var collection = (List<SensorInfo>)i_Type.GetProperty(prop.PropertyName).GetValue(i_Obj, null);
					return collection != null && collection.Any(); // Avoid empty lists in result JSON
				};
			}

			return properties;
		}
	}
}
