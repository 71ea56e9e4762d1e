/*
 * Checks the game's native-binding scripts by running them with Application.platform set to
 * Android and capturing the console, where each call made to the game's activity class is printed.
 * OnAndroid keeps only those lines and strips the class prefix, so each test compares plain call
 * strings in order. KeepAlive is checked separately: WebRequest's default proxy is pointed at a
 * LoopbackHttp server, so requests addressed to another host arrive locally and can be counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using UnityEngine;
using Xunit;

public class ScriptTests
{
	/// <summary>
	/// Only console lines with this prefix count as activity calls; all other output is dropped.
	/// </summary>
	const string Activity = "com.dravador.ducktales.UnityPlayerCustomActivity.";

	/// <summary>
	/// The calls that the device stand-in reported to the game's activity, without its class name.
	/// </summary>
	static string[] OnAndroid(Action action)
	{
		// platform is static and is restored to LinuxPlayer in finally, which the other tests
		// expect.
		Application.platform = RuntimePlatform.Android;
		try
		{
			return TestSupport.CaptureConsole(action).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
				.Where(c => c.StartsWith(Activity)).Select(c => c.Substring(Activity.Length)).ToArray();
		}
		finally
		{
			Application.platform = RuntimePlatform.LinuxPlayer;
		}
	}

	[Fact]
	public void KeepAliveSendsCountRequestsAndLogsEachAnswer()
	{
		LoopbackHttp testServer = new LoopbackHttp();
		IWebProxy proxy = WebRequest.DefaultWebProxy;
		WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + testServer.Port);
		try
		{
			KeepAlive keepAlive = new GameObject("KeepAlive").AddComponent<KeepAlive>();
			// The count has to be set before Start, which sends that many requests.
			keepAlive.count = 3;

			string log = TestSupport.CaptureConsole(() => keepAlive.gameObject.SendMessage("Start"));

			Assert.Equal(3, testServer.Requests.Count);
			Assert.All(testServer.Requests, r => Assert.StartsWith("GET http://test-server.example:1337/ ", r));
			string[] lines = log.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
			// The three answers may be logged in any order, so they are sorted; "Finished." must
			// come after all of them and be the only other line.
			Assert.Equal(new[] { "answer-1", "answer-2", "answer-3" }, lines.Take(3).OrderBy(l => l).ToArray());
			Assert.Equal(new[] { "Finished." }, lines.Skip(3));
		}
		finally
		{
			WebRequest.DefaultWebProxy = proxy;
			testServer.Stop();
		}
	}

	[Fact]
	public void BurstlyBindingShowsAndHidesTheStoresAds()
	{
		string[] calls = OnAndroid(() =>
		{
			BurstlyBinding.InitAd(AppStore.Amazon);
			BurstlyBinding.ShowIconAd(AdLocation.iCon);
			BurstlyBinding.ShowBannerAd(AdLocation.Options, new Vector3(1, 2, 0));
			BurstlyBinding.ShowBannerAd(AdLocation.PickMap, new Vector3(3, 4, 0));
			BurstlyBinding.ShowInterstitial(AdLocation.PostGameInt);
			BurstlyBinding.HideAds(AdLocation.PickMap);
			BurstlyBinding.HideAds();
			BurstlyBinding.InitAd(AppStore.GooglePlay);
		});

		// A banner creates its ad (key, zone, placement name, then x and y; z is not passed)
		// before showing it, while icon and interstitial ads are shown directly. The two hide
		// calls cover both banners, and the second InitAd only re-initialises with the Google key.
		Assert.Equal(new[] {
			"_burstlyInit(YOUR_BURSTLY_AMAZON_KEY)",
			"_burstlyShowIconAd(YOUR_ICON_BANNER_ZONE_ID_AMAZON)",
			"_burstlyCreateAd(YOUR_BURSTLY_AMAZON_KEY, YOUR_OPTIONS_ZONE_ID_AMAZON, Options, 1, 2)",
			"_burstlyShowBannerAd(YOUR_OPTIONS_ZONE_ID_AMAZON)",
			"_burstlyCreateAd(YOUR_BURSTLY_AMAZON_KEY, YOUR_PICK_YOUR_MAP_ZONE_ID_AMAZON, PickMap, 3, 4)",
			"_burstlyShowBannerAd(YOUR_PICK_YOUR_MAP_ZONE_ID_AMAZON)",
			"_burstlyShowInterstitial(YOUR_ENDGAME_INTERSTITIAL_ZONE_ID_AMAZON, PostGameInt)",
			"_burstlyHideBannerAd(YOUR_OPTIONS_ZONE_ID_AMAZON)",
			"_burstlyHideBannerAd(YOUR_PICK_YOUR_MAP_ZONE_ID_AMAZON)",
			"_burstlyInit(YOUR_BURSTLY_GOOGLE_KEY)" }, calls);
	}

	[Fact]
	public void DMOAnalyticsBindingPassesTheStoresKeys()
	{
		string[] calls = OnAndroid(() =>
		{
			DMOAnalyticsBinding.LogAnalyticsEvent("e1", AppStore.Amazon);
			DMOAnalyticsBinding.LogAnalyticsEvent("e2", AppStore.GooglePlay);
			DMOAnalyticsBinding.LogAnalyticsEventWithContext("s1", new Dictionary<string, object> { { "level", 2 } }, AppStore.GooglePlay);
			DMOAnalyticsBinding.LogAnalyticsEventWithContext("s2", new Dictionary<string, object>(), AppStore.GooglePlay);
		});

		// Every log call sets the store's key pair first, even when the store has not changed (e2,
		// then s1). The context is sent as JSON, and an empty one as {}.
		Assert.Equal(new[] {
			"_setDMOAnalyticsKeys(YOUR_AMAZON_KEY, YOUR_AMAZON_SECRET)",
			"_dmoLogAnaltyicsEvent(e1)",
			"_setDMOAnalyticsKeys(YOUR_GOOGLE_PLAY_KEY, YOUR_GOOGLE_PLAY_SECRET)",
			"_dmoLogAnaltyicsEvent(e2)",
			"_setDMOAnalyticsKeys(YOUR_GOOGLE_PLAY_KEY, YOUR_GOOGLE_PLAY_SECRET)",
			"_dmoLogAnaltyicsEventWithContext(s1, {\"level\":2})",
			"_dmoLogAnaltyicsEventWithContext(s2, {})" }, calls);
	}

	[Fact]
	public void ReferralStoreBindingShowsTheStore()
	{
		Assert.Equal(new[] { "_referralStoreShowButton()" }, OnAndroid(ReferralStoreBinding.ShowStore));
	}

	[Fact]
	public void TapjoyBindingShowsTheOfferWallAndSetsTheUserId()
	{
		// The calls are reported in the order they were made, each with its argument.
		Assert.Equal(new[] { "_tapjoyShowOffersWall(app-id)", "_tapjoySetUserId(user-1)" },
			OnAndroid(() => { TapjoyBinding.ShowOfferWall("app-id"); TapjoyBinding.SetUserId("user-1"); }));
	}
}
