/// <summary>
/// Names the ad placements; BurstlyBinding passes a placement's name along with its zone.
/// </summary>
public enum AdLocation
{
	GameLoader,
	iCon,
	Options,
	PickMap,
	PostGameInt,
	PreGameInt
}
