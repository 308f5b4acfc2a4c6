using System.Collections.Concurrent;
using Xunit;

namespace CyreZo.Tests
{
	public class VPNConnectionTests
	{
		static readonly VPNEntry Entry = new VPNEntry { MSCHAPV2 = true, RequiredEncryption = true };

		static UserSecurityInfo User(string userName)
		{
			return new UserSecurityInfo { UserName = userName, Password = "secret", Domain = "" };
		}

		[Fact]
		public void ADialReportsConnectedAndTrafficUntilItIsHungUp()
		{
			BlockingCollection<string> events = new BlockingCollection<string>();
			VPNConnection connection = new VPNConnection("Office", Entry);
			connection.ConnectionStateChanged += (state, code) => events.Add(state + " " + code);
			connection.TrafficOccurred += (type, sent, recd) => events.Add("traffic " + type);
			connection.ConnectSync("Office", new DialupInfo { Phone = "vpn.example.test" }, User("alice"));
			// Both are raised with BeginInvoke, so either can come first.
			string first, second;
			Assert.True(events.TryTake(out first, 5000));
			Assert.True(events.TryTake(out second, 5000));
			Assert.Contains("Connected 40002", new[] { first, second });
			Assert.Contains("traffic VPN", new[] { first, second });
			connection.Disconnect(false);
			connection.Dispose();
		}

		[Fact]
		public void AnEmptyUserNameIsRefusedWithTheServersText()
		{
			VPNConnection connection = new VPNConnection("Office", Entry);
			ZMException refused = Assert.Throws<ZMException>(() =>
				connection.ConnectSync("Office", new DialupInfo { Phone = "vpn.example.test" }, User("")));
			Assert.Equal(RASUtil.GetRASErrorMessage(691), refused.Message);
			Assert.NotEqual("", refused.Message);
			connection.Dispose();
		}
	}
}
