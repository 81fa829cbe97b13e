using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

// The stand-in holds one global scene: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// What the tests share: the game-server stand-in on 127.0.0.1 (the client's bootstrap setting points at it before
// anything reads it), the player loop driven frame by frame, and one login of the client.
public static class Game
{
	public static GameServerStandIn.GameServer Server { get; private set; }
	static bool s_LoggedIn;

	[ModuleInitializer]
	internal static void StartServer()
	{
		Server = GameServerStandIn.GameServer.Start();
		Environment.SetEnvironmentVariable("ARPG_GDHOSTING_URL", Server.BootstrapUrl);
	}

	// A fresh scene: every object destroyed, game time from zero, the same random numbers.
	public static void NewScene()
	{
		PlayerLoop.Reset();
		UnityEngine.Random.InitState(1);
	}

	public static void Frames(int count, float step = 1f / 30f)
	{
		for (int it = 0; it < count; it++) PlayerLoop.Frame(step);
	}

	// Runs frames until done() holds; false when maxFrames pass first.
	public static bool RunUntil(Func<bool> done, int maxFrames = 3000, float step = 1f / 30f)
	{
		for (int it = 0; it < maxFrames; it++)
		{
			PlayerLoop.Frame(step);
			if (done()) return true;
		}
		return false;
	}

	// Runs the client's packets until the network is idle; the result is LatestPacketIsSucceeded.
	public static bool Send(Action packets)
	{
		packets();
		var deadline = DateTime.Now.AddSeconds(20);
		while (ARPGNetwork.IsNetworkBusy && DateTime.Now < deadline)
		{
			PlayerLoop.Frame(1f / 30f);
			System.Threading.Thread.Sleep(2);
		}
		Assert.False(ARPGNetwork.IsNetworkBusy, "the network never became idle");
		return ARPGNetwork.LatestPacketIsSucceeded;
	}

	// The client logged in once per run as the lobby does it: the server's address, then login and DB.
	public static void LogIn()
	{
		if (s_LoggedIn) return;
		Assert.True(Send(ARPGNetwork.SendPacket_GameServerURL));
		Assert.True(Send(() =>
		{
			ARPGNetwork.SendPacket_Login(SystemInfo.deviceName, "none", string.Empty, string.Empty);
			ARPGNetwork.SendPacket_DownloadDB();
		}), ARPGNetwork.LatestPacketMessage);
		s_LoggedIn = true;
	}
}
