/*
 * Pairs an AutomaticDestination with a DateTime. Both values are set once by the constructor and
 * exposed through read-only properties.
 */
using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle;

public class AutomaticDestinationWithTimestamp
{
	private readonly AutomaticDestination _automaticDestination;

	private readonly DateTime _timestamp;

	public AutomaticDestination AutomaticDestination => _automaticDestination;

	public DateTime Timestamp => _timestamp;

	public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
	{
		_automaticDestination = automaticDestination;
		_timestamp = timestamp;
	}
}
