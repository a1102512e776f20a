/*
 * Timeline type for an Exchange calendar source. It stores its display colour, the chosen calendar
 * id and sign-in state in the base timeline's Properties dictionary, one key per property. Each
 * getter reads the same key its setter writes, so renaming a key breaks values already saved under
 * the old one.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	using Oblatix.ManicTime.Plugins.Timelines;
	using System;

	public class ExchangeCalendarTimeline : Oblatix.ManicTime.Plugins.Timelines.Timeline
	{
		public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string
		  genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType,
			typeName, genericTypeName, getDefaultDisplayName) { }

		public int Color
		{
			get { return this.GetPropertyValueOrDefault<int>("Color"); }
			set { this.Properties["Color"] = value; }
		}

		public string AccessToken
		{
			get { return this.GetPropertyValueOrDefault<string>("AccessToken"); }
			set { this.Properties["AccessToken"] = value; }
		}

		/// <summary>
		/// Held as int[], while Office365Authentication works with a byte[] cache, so code moving
		/// the cache between the two must convert it element by element.
		/// </summary>
		public int[] SerializedTokenCache
		{
			get { return this.GetPropertyValueOrDefault<int[]>("SerializedTokenCache"); }
			set { this.Properties["SerializedTokenCache"] = value; }
		}

		/// <summary>
		/// Expiry is kept as a string, so callers parse and format it themselves; nothing here
		/// checks its format.
		/// </summary>
		public string ValidUntilUtc
		{
			get { return this.GetPropertyValueOrDefault<string>("ValidUntilUtc"); }
			set { this.Properties["ValidUntilUtc"] = value; }
		}

		/// <summary>
		/// Records which serializer produced SerializedTokenCache; Office365Authentication reports
		/// its cache format as MsalV3.
		/// </summary>
		public string SerializedTokenCacheFormat
		{
			get { return this.GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat"); }
			set { this.Properties["SerializedTokenCacheFormat"] = value; }
		}

		public string ExchangeCalendarId
		{
			get { return this.GetPropertyValueOrDefault<string>("ExchangeCalendarId"); }
			set { this.Properties["ExchangeCalendarId"] = value; }
		}
	}
}
