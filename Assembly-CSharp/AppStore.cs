/// <summary>
/// Selects which store's keys the ad and analytics bindings send.
/// </summary>
public enum AppStore
{
	Amazon,
	GooglePlay
}
