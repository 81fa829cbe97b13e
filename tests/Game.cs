using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

// The stand-in holds one global scene: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// What the tests share: the game-server stand-in on 127.0.0.1 (the client's bootstrap setting points at it before
// anything reads it), the player loop driven frame by frame, and the client's login.
public static class Game
{
	public static GameServerStandIn.GameServer Server { get; private set; }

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

	// Runs frames in real time (the network and the lobby's timed popups need it) until done() holds.
	public static bool Wait(Func<bool> done, float seconds = 30)
	{
		// The deadline runs on the wall clock, not on Time.time, because each frame advances game
		// time by its fixed step however long the frame really took.
		var deadline = DateTime.Now.AddSeconds(seconds);
		while (!done() && DateTime.Now < deadline)
		{
			PlayerLoop.Frame(1f / 30f);
			// Real time has to pass between frames, or replies and timed popups would never arrive
			// within the frame budget.
			System.Threading.Thread.Sleep(1);
		}
		// done() is checked once more, so a condition met just at the deadline still counts as
		// success.
		return done();
	}

	// Runs the client's packets until the network is idle; the result is LatestPacketIsSucceeded.
	public static bool Send(Action packets)
	{
		packets();
		Assert.True(Wait(() => !ARPGNetwork.IsNetworkBusy), "the network never became idle");
		return ARPGNetwork.LatestPacketIsSucceeded;
	}

	// The client logs in as the lobby does it: the server's address, then login and DB. The server keeps an account
	// per device ID, and a new one starts from its new-account data.
	public static void LogIn(string account = "player")
	{
		// The account name is saved as the device ID, so each distinct name gets its own server
		// account.
		PlayerPrefs.SetString("##test12_uuid", account);
		Assert.True(Send(ARPGNetwork.SendPacket_GameServerURL));
		Assert.True(Send(() =>
		{
			ARPGNetwork.SendPacket_Login(SystemInfo.deviceName, "none", string.Empty, string.Empty);
			ARPGNetwork.SendPacket_DownloadDB();
		}), ARPGNetwork.LatestPacketMessage);
	}
}
