/*
 * Runs stage 111010's battle from lobby to result, each test on its own account. StartBattle sets
 * the party, saves it into the lobby, registers the stage with the server and restarts the lobby's
 * process object. Tests then step frames and wait until the process has switched itself off and no
 * packet is pending before reading the stage result from the network cache. Characters counts the
 * character objects, inactive ones included.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// Job 23: a stage's battle from the lobby to its result, in the host example's lobby scene.
public class ProcessTests
{
	static ARPGProcess01 StartBattle(SceneLobby03 lobby, int[] heroes, int[] summons)
	{
		ARPGNetwork.SetPartyHero(heroes);
		ARPGNetwork.SetPartySummon(summons);
		lobby.SaveLobbyDataToPrefab();
		Assert.True(Game.Send(() => ARPGNetwork.SendPacket_NewStage(111010)));
		var process = lobby.m_Process01;
		process.gameObject.SetActive(true);
		process.Restart();
		return process;
	}

	static int Characters()
	{
		return Resources.FindObjectsOfTypeAll(typeof(ARMaterialSwap)).Count(c => c.name.StartsWith("character"));
	}

	[Fact]
	public void BattleRunsFromRestartToAWin()
	{
		// Two heroes and one summon account for the 3 characters after the first frame.
		var process = StartBattle(LobbyTests.StartLobby("process-win"), new[] { 30001, 30002 }, new[] { 60001 });
		Game.Frames(1);
		Assert.Equal(3, Characters());
		Game.Frames(45);
		// More than 3 after 45 frames means further characters have appeared.
		Assert.True(Characters() > 3);

		// Results are read only after the process deactivates and the result packet has finished.
		Assert.True(Game.Wait(() => !process.gameObject.activeSelf && !ARPGNetwork.IsNetworkBusy));
		Assert.True(ARPGNetwork.IsQuestJustCompleted(111010));
		Assert.Equal(111020, ARPGNetwork.StageMaxClassID);
		// A finished battle leaves no characters and restores normal time.
		Assert.Equal(0, Characters());
		Assert.Equal(1f, Time.timeScale);
	}

	// The straight way clips the rock's corner at (14, 20): the hero goes round it through the battle's own routes.
	[Fact]
	public void AHeroGoesRoundStage01sRockToItsEnemy()
	{
		var process = StartBattle(LobbyTests.StartLobby("process-rock"), new[] { 30001 }, new int[0]);
		var manager = (ARPGCharacterManager)typeof(ARPGProcess01).GetField("m_CharacterManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(process);
		manager.CharacterList[0].GetTransform().position = new Vector3(15.5f, 0, 17);
		var enemy = manager.Create(50001, 2, 15.5f, 25.5f, 0);
		Game.Frames(90);
		Assert.True(enemy.StatusHP < enemy.StatusHPMax);
	}

	[Fact]
	public void StrongerMonstersWinAndTheFallenHeroReportsNoHitPoints()
	{
		var lobby = LobbyTests.StartLobby("process-loss");
		// Swapping class 50001 for 50002 in the cached game rule, before StartBattle, changes
		// which monsters the stage spawns.
		PlayerPrefs.SetString("PACKET_GAMERULE", PlayerPrefs.GetString("PACKET_GAMERULE").Replace("\"ClassID\":50001", "\"ClassID\":50002"));
		var process = StartBattle(lobby, new[] { 30001 }, new int[0]);
		Assert.True(Game.Wait(() => !process.gameObject.activeSelf && !ARPGNetwork.IsNetworkBusy));
		Assert.False(ARPGNetwork.IsQuestJustCompleted(111010));
		Assert.Equal(111010, ARPGNetwork.StageMaxClassID);
		Assert.Equal(0, ARPGNetwork.GetCharacter(30001).hitpoint);
	}

	[Fact]
	public void EscapePausesUntilResumedAndTheMenuQuitIsALoss()
	{
		var process = StartBattle(LobbyTests.StartLobby("process-pause"), new[] { 30001, 30002 }, new[] { 60001 });
		Game.Frames(10);
		Input.ReleaseKey(KeyCode.Escape);
		Game.Frames(2);
		float paused = Time.time;
		// Time.time holding still over 10 frames shows the time scale is zero while paused.
		Game.Frames(10);
		Assert.Equal(paused, Time.time);
		process.ResumeGame();
		Game.Frames(2);
		Assert.True(Time.time > paused);

		// Quitting counts as a loss, so the stage does not advance past 111010.
		process.FinishGame();
		Assert.False(process.gameObject.activeSelf);
		Assert.True(Game.Wait(() => !ARPGNetwork.IsNetworkBusy));
		Assert.False(ARPGNetwork.IsQuestJustCompleted(111010));
		Assert.Equal(111010, ARPGNetwork.StageMaxClassID);
	}
}
