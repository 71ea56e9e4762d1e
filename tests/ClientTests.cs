/*
 * Checks that the API constructor reports bad arguments or bad platform info as an Error in
 * LastError instead of throwing, and that StartSession on such a client returns that same Error.
 * With good info, it checks that DeviceID is derived from the device UID and the key, and is not
 * the UID itself.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using VELTAVIK;
using Xunit;

public class ClientTests
{
	[Fact]
	public void BadInfoIsReportedThroughLastError()
	{
		string root = TestSupport.NewDataRoot();
		Dictionary<string, string> noRoot = TestSupport.Info(root);
		noRoot.Remove("applicationDataRoot");
		Dictionary<string, string> noUid = TestSupport.Info(root);
		noUid.Remove("deviceUID");
		Dictionary<string, string> badUid = TestSupport.Info(root);
		badUid["deviceUID"] = "not-a-device-id";

		API noKey = new API("http://127.0.0.1:1", null, "1.0", TestSupport.Info(root));
		Assert.Equal(Error.MISSING_KEY, noKey.LastError);
		Assert.Equal(Error.MISSING_KEY, noKey.StartSession());
		// A session that never started is expected to stop without throwing.
		noKey.StopSession();
		Assert.Equal(Error.MISSING_VERSION, new API("http://127.0.0.1:1", TestSupport.Key, null, TestSupport.Info(root)).LastError);
		Assert.Equal(Error.MISSING_DATA_ROOT, new API("http://127.0.0.1:1", TestSupport.Key, "1.0", noRoot).LastError);
		Assert.Equal(Error.MISSING_UID, new API("http://127.0.0.1:1", TestSupport.Key, "1.0", noUid).LastError);
		Assert.Equal(Error.BAD_UID, new API("http://127.0.0.1:1", TestSupport.Key, "1.0", badUid).LastError);
	}

	[Fact]
	public void GoodInfoCreatesAClientWithTheSaltedDeviceID()
	{
		Dictionary<string, string> info = TestSupport.Info(TestSupport.NewDataRoot());
		string uid = info["deviceUID"];

		API api = new API("http://127.0.0.1:1", TestSupport.Key, "1.0", info);

		Assert.Equal(Error.OK, api.LastError);
		// DeviceID must be the SHA-256 of "<uid>:<key>" in UTF-8, written as hex. BitConverter
		// gives "AB-01-...", the dashes are removed, and case is ignored when comparing.
		byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(uid + ":" + TestSupport.Key));
		Assert.Equal(BitConverter.ToString(hash).Replace("-", ""), api.DeviceID, StringComparer.OrdinalIgnoreCase);
		Assert.NotEqual(uid, api.DeviceID);
	}
}
