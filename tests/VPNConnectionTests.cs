/*
 * Dials through VPNConnection and checks the events it raises, how it handles a link that drops
 * underneath it, and the error it throws for a refused login. Every test disposes its connection
 * so the native handle is released.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using Xunit;

namespace CyreZo.Tests
{
	public class VPNConnectionTests
	{
		/// <summary>
		/// The same options the example command uses.
		/// </summary>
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
			// A second traffic handler shows that every subscriber gets the event.
			connection.TrafficOccurred += (type, sent, recd) => events.Add("traffic again " + type);
			connection.ConnectSync("Office", new DialupInfo { Phone = "vpn.example.test" }, User("alice"));
			// Each handler is called with BeginInvoke, so any can come first.
			string[] taken = new string[3];
			// Each of the three events must come within 5 s.
			for (int i = 0; i < taken.Length; i++)
				Assert.True(events.TryTake(out taken[i], 5000));
			Assert.Contains("Connected 40002", taken);
			Assert.Contains("traffic VPN", taken);
			Assert.Contains("traffic again VPN", taken);
			connection.Disconnect(false);
			connection.Dispose();
		}

		[Fact]
		public void AConnectionWithoutAnEntryDialsAndIsLetGoWhenItDrops()
		{
			// A connection made without an entry must still dial.
			VPNConnection connection = new VPNConnection("Office");
			connection.ConnectSync("Office", new DialupInfo { Phone = "vpn.example.test" }, User("alice"));
			// The link drops: its handle is hung up underneath the connection, which checks it every 2 s.
			IntPtr handle = (IntPtr)typeof(VPNConnection).GetField("ptrConnection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
			typeof(VPNConnection).Assembly.GetType("CyreZo.Win32RAS").GetMethod("RasHangUp").Invoke(null, new object[] { handle });
			// 3 s is longer than the 2 s check interval, so the drop is noticed before Disconnect
			// and Dispose run, and neither must throw.
			Thread.Sleep(3000);
			connection.Disconnect(false);
			connection.Dispose();
		}

		[Fact]
		public void AnEmptyUserNameIsRefusedWithTheServersText()
		{
			VPNConnection connection = new VPNConnection("Office", Entry);
			ZMException refused = Assert.Throws<ZMException>(() =>
				connection.ConnectSync("Office", new DialupInfo { Phone = "vpn.example.test" }, User("")));
			// The message must be the RAS text for code 691.
			Assert.Equal(RASUtil.GetRASErrorMessage(691), refused.Message);
			// Makes sure the match isn't between two empty strings.
			Assert.NotEqual("", refused.Message);
			connection.Dispose();
		}
	}
}
