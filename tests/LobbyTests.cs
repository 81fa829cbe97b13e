/*
 * xUnit tests that drive the lobby scene through shared helpers. StartLobby sets the account,
 * setup version and language in PlayerPrefs and then builds the scene. It runs an optional
 * callback that can add test windows under pro_UI, and waits until downloads and the network are
 * idle. Window builds inactive widget trees. Click simulates a button press by selecting an object
 * named after the button and calling OnButtonClick. Text reads a label under the canvas. The tests
 * check ARPGNetwork's static state, PlayerPrefs and label text, and AssertGaugeShows recomputes
 * expected stats from a freshly built character.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// Job 24: the lobby in the host example's scene, with the windows a test needs added under pro_UI.
public class LobbyTests
{
	/// <summary>
	/// Each name yields a "&lt;name&gt;_text" Text and a "&lt;name&gt;_slider" Slider under
	/// panel_status, and AssertGaugeShows reads the same "_text" labels.
	/// </summary>
	static readonly string[] s_StatGauge = {
		"attack", "hitrate", "critical", "speed", "defense", "evaderate", "hitpoint" };

	// A window under pro_UI, inactive until the lobby shows it: widgets by path, "a/b/c:Text" giving c a Text.
	static GameObject Window(string name, params string[] widgets)
	{
		var window = new GameObject(name, typeof(RectTransform));
		// GameObject.Find only returns active objects, so pro_UI must already be active in the
		// built scene, or this line throws.
		window.transform.SetParent(GameObject.Find("pro_UI").transform);
		foreach (var widget in widgets)
		{
			// "panel_status/attack_text:Text" splits into a path and a component name; a widget
			// with no colon only builds its path.
			var parts = widget.Split(':');
			var tr = window.transform;
			foreach (var part in parts[0].Split('/'))
			{
				// Only direct children are searched, and an existing one is reused, so widgets
				// sharing a prefix such as equip_list_scroll/ScrollView/slot_template end up under
				// a single node.
				var child = tr.Cast<Transform>().FirstOrDefault(t => t.name == part);
				if (child == null)
				{
					child = new GameObject(part, typeof(RectTransform)).transform;
					child.SetParent(tr);
				}
				tr = child;
			}
			// The type is resolved by name in the assembly holding Text, so "RawImage" becomes
			// UnityEngine.UI.RawImage.
			if (parts.Length > 1) tr.gameObject.AddComponent(typeof(Text).Assembly.GetType("UnityEngine.UI." + parts[1]));
		}
		window.SetActive(false);
		return window;
	}

	// The lobby started as a returning player on its own account: rule, notice, login and DB downloaded.
	public static SceneLobby03 StartLobby(string account, SystemLanguage language = SystemLanguage.English, Action before = null)
	{
		// The prefs are written after the scene reset and before BuildLobbyScene, so the lobby
		// starts with this account and language.
		Game.NewScene();
		PlayerPrefs.SetString("##test12_uuid", account);
		PlayerPrefs.SetInt("SETUP_VERSION", 1);
		PlayerPrefs.SetInt("LANGUAGE", (int)language);
		var lobby = Program.BuildLobbyScene();
		// The callback runs after the scene is built but before any frame passes, so windows it
		// adds exist when the lobby first updates.
		if (before != null) before();
		Game.Frames(2);
		// Wait's result is asserted, so a lobby that never goes idle fails the test here rather
		// than later.
		Assert.True(Game.Wait(() => !lobby.IsDownloadingPacketNow() && !ARPGNetwork.IsNetworkBusy));
		return lobby;
	}

	static void Click(SceneLobby03 lobby, string button)
	{
		// The pressed button is a fresh object that carries only the name; it is made the
		// EventSystem's selection before OnButtonClick runs.
		var go = new GameObject(button, typeof(RectTransform));
		UnityEngine.Object.FindObjectOfType<EventSystem>().SetSelectedGameObject(go);
		lobby.OnButtonClick();
	}

	static string Text(string name)
	{
		// GetComponentsInChildren without includeInactive skips hidden labels, and First throws
		// when no active Text has the name.
		return UnityEngine.Object.FindObjectOfType<Canvas>().GetComponentsInChildren<Text>().First(t => t.name == name).text;
	}

	[Fact]
	public void LobbyLogsInStartsTheFirstStageAndContinuesToTheNext()
	{
		GameObject map = null;
		var lobby = StartLobby("lobby-start", SystemLanguage.English, () =>
		{
			Window("splash2", "btn_selectstage", "btn_labyrinth", "btn_list", "Notice");
			// Forty map points, e.g. it = 23 gives 23/10+1 = 3 and 23%10+1 = 4, so
			// "ScrollView/1/point_3-4".
			map = Window("map_UI", new[] { "point_b:RawImage", "point_c:RawImage", "progress_pointer", "chapter_info:Text" }.Concat(
				Enumerable.Range(0, 40).Select(it => "ScrollView/1/point_" + (it / 10 + 1) + "-" + (it % 10 + 1) + ":RawImage")).ToArray());
		});
		Assert.Equal(111010, ARPGNetwork.StageMaxClassID);
		Assert.Contains("\"111010\"", PlayerPrefs.GetString("PACKET_GAMERULE"));

		lobby.StartNewStage();
		Assert.True(Game.Wait(() => lobby.m_Process01.gameObject.activeSelf));
		Assert.False(CheckAndroidLVL.IsValidated); // not licensed: the first chapters still open
		Assert.Equal(111010, ARPGNetwork.StageNowClassID);
		Assert.Equal(111010, PlayerPrefs.GetInt("StageClassID"));
		Assert.Equal("Chapter 1-1. Edge of the forest\n\nDrive back the slimes", Text("chapter_info"));
		Game.Frames(3);
		Assert.True(lobby.m_CameraObject.GetComponent<Camera>().enabled);

		// after the win the map is at 1-2, the worlds past it locked; "continue" starts 1-2
		Assert.True(Game.Wait(() => !lobby.m_Process01.gameObject.activeSelf && !ARPGNetwork.IsNetworkBusy));
		lobby.ChangeUIScene("map_UI");
		Game.Frames(1);
		Assert.Equal("Chapter 1-2. Forest path\n\nHold the path", Text("chapter_info"));
		// includeInactive is true so locked points, which are inactive, are still found and
		// reported as false.
		Assert.Equal(new[] { true, true, false, false, false }, new[] { "1-1", "1-2", "1-3", "3-1", "4-1" }.Select(
			point => map.GetComponentsInChildren<Transform>(true).First(t => t.name == "point_" + point).gameObject.activeSelf));

		// a party member the account lacks: the lobby shows the server's refusal
		ARPGNetwork.SwapPartyHero(30003);
		// The new-stage request for 111020 is expected to fail because the swapped-in hero 30003
		// is not on the account.
		Assert.False(Game.Send(() => ARPGNetwork.SendPacket_NewStage(111020)));
		Game.Frames(1);
		Assert.Equal("character 30003 is not in this account", Text("errormessage_text"));

		// The splash window is shown again so that its continue button starts the next stage.
		lobby.ResetUIScene("splash2");
		Click(lobby, "btn_continue");
		Assert.True(Game.Wait(() => lobby.m_Process01.gameObject.activeSelf));
		Assert.Equal((111020, 111020), (ARPGNetwork.StageNowClassID, PlayerPrefs.GetInt("StageClassID")));
	}

	[Fact]
	public void StagesPastTheFifthChapterQuitWithoutALicence()
	{
		var lobby = StartLobby("lobby-lock");
		// 111070 lies past the chapters open without a licence, and the licence check has no
		// signature to validate.
		lobby.StartNewStage(111070);
		Assert.True(Game.Wait(() => PlayerLoop.QuitRequested));
		Assert.False(CheckAndroidLVL.IsValidated || CheckAndroidLVL.IsBusy);
		Assert.Equal(string.Empty, CheckAndroidLVL.LVLSignature);
		Assert.False(lobby.m_Process01.gameObject.activeSelf);
	}

	[Fact]
	public void ManagedTextsFollowTheChosenLanguage()
	{
		var lobby = StartLobby("lobby-language", SystemLanguage.Japanese, () =>
		{
			var title = new GameObject("title", typeof(RectTransform), typeof(Text), typeof(ARPGManagedTextID));
			title.transform.SetParent(UnityEngine.Object.FindObjectOfType<Canvas>().transform);
			title.GetComponent<ARPGManagedTextID>().m_TextClassID = 300001;
		});
		Assert.Equal("マルマ物語", Text("title"));
		Assert.Equal("_jp", SceneLobby03.OptionLanguageSurfix);

		PlayerPrefs.SetInt("LANGUAGE", (int)SystemLanguage.Korean);
		Click(lobby, "btn_close");
		Assert.Equal("마르마 이야기", Text("title"));
		Assert.Equal(string.Empty, SceneLobby03.OptionLanguageSurfix);
	}

	[Fact]
	public void PartyAndDifficultyFollowTheStage()
	{
		var lobby = StartLobby("lobby-party");
		ARPGNetwork.SetPartyHero(new[] { 30002 });
		lobby.AdjustParty(111010);
		Assert.Equal(new[] { 30001, 30002, 60001 }, ARPGNetwork.GetPartyList());
		lobby.AdjustParty(119990); // a stage without limits keeps the heroes and takes no summon
		Assert.Equal(new[] { 30001, 30002 }, ARPGNetwork.GetPartyList());
		// With these arguments the computed difficulty is expected to stay at zero.
		Assert.Equal(0, SceneLobby03.AdjustDifficulty(lobby.DB, 0, 0, 1));
	}

	[Fact]
	public void EquipWindowWearsTheBestAndItsGaugeShowsTheCharacter()
	{
		var widgets = s_StatGauge.SelectMany(s => new[] { "panel_status/" + s + "_text:Text", "panel_status/" + s + "_slider:Slider" }).Concat(new[] {
			"equip_list_scroll/ScrollView/slot_template:Image", "equip_list_scroll/ScrollView/slot_template/check_equipped",
			"equip_list_scroll/ScrollView/slot_template/btn_takeoff", "equip_list_scroll/ScrollView/slot_template/btn_puton",
			"equip_list_scroll/ScrollView/slot_template/btn_sell", "equip_list_scroll/ScrollView/slot_template/btn_sellall" }).ToArray();
		var lobby = StartLobby("lobby-equip", SystemLanguage.English, () => Window("Equip_Info_UI", widgets));
		ARPGNetwork.SetPartyHero(new[] { 30001 });

		lobby.ChangeUIScene("Equip_Info_UI");
		Game.Frames(1);
		AssertGaugeShows(lobby.DB, 30001);
		// The equip window puts the character's model, wearing a sword01 clone, under the UI 3D
		// camera.
		Assert.NotNull(lobby.m_UI3DCamera.transform.Cast<Transform>().First(t => t.name == "character").GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "sword01(Clone)"));

		Click(lobby, "btn_wearbest");
		// A filled armor slot signals that the wear-best reply has been applied before the slots
		// are compared.
		Assert.True(Game.Wait(() => !ARPGNetwork.IsNetworkBusy && ARPGNetwork.GetCharacterEquip(30001, ARPGNetwork.EQUIPMENT.ARMOR) > 0));
		Assert.Equal(70002, ARPGNetwork.GetCharacterEquip(30001, ARPGNetwork.EQUIPMENT.SHEILD));
		Assert.Equal(70003, ARPGNetwork.GetCharacterEquip(30001, ARPGNetwork.EQUIPMENT.ARMOR));
		Assert.Equal(70001, ARPGNetwork.GetCharacterEquip(30001, ARPGNetwork.EQUIPMENT.WEAPON));
		Game.Frames(1);
		AssertGaugeShows(lobby.DB, 30001);
	}

	// The gauge's figures are the battle character's own stats at the character's level.
	static void AssertGaugeShows(ARDBAccess2 DB, int classid)
	{
		// The character is created at level 1 and then raised to the level and experience stored
		// for the account, so its stats match the gauge.
		var ch = new ARPGCharacterManager(DB, null, null).Create(classid, 1, 0, 0, 0);
		ch.SetCharacterLevel(ARPGNetwork.GetCharacter(classid).level, ARPGNetwork.GetCharacter(classid).experience, true);
		Assert.Equal(((int)ch.AttackPower).ToString(), Text("attack_text"));
		Assert.Equal(((int)ch.DefensePower).ToString(), Text("defense_text"));
		Assert.Equal(((int)ch.StatusHPMax).ToString(), Text("hitpoint_text"));
		var rates = new[] { ch.HitRate, ch.CriticalPower, ch.EvadeRate, ch.AttackSpeed };
		var texts = new[] { "hitrate_text", "critical_text", "evaderate_text", "speed_text" };
		// Rates are scaled by 100 and rounded, e.g. a hit rate of 0.954 gives 95.4, which rounds
		// to 95 and shows as "95%".
		for (int it = 0; it < rates.Length; it++)
			Assert.Equal(Math.Round(rates[it] * 100) + "%", Text(texts[it]));
	}
}
