/*
 * Tests the client's game-data and world code by driving the real player loop: camera rigs, model
 * and background caching, weapon swaps, render settings, floating texts, time scaling, party and
 * backup data, cooldowns, game rules with spawns, waves and serialization, pathways, property
 * bags, stage grids, terrain planes and vertex colouring. Every test first calls Game.NewScene so
 * objects, game time and random numbers start fresh. Each then moves time with Game.Frames at
 * fixed steps, so the times in the asserts are sums of those steps. Helpers build small scenes (an
 * L-shaped pathway, a one-triangle tile, flat prop quads, bare stages) and read private lists by
 * reflection. Tests that change shared settings put them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Faction = TestGameRuleCarrier.Faction;
using SpawnInfo = TestGameRuleCarrier.SpawnInfo;
using PType = TestPropertyCarrier.TYPE;

public class GameDataTests
{
	/// <summary>
	/// The PlayerPrefs keys a saved party is read from; the battle test deletes all of them before
	/// and after, so a party saved by another run cannot change what ARPGAvatarInfo.Create sees.
	/// </summary>
	static readonly string[] PartyKeys = { "Hero0ClassID", "Hero1ClassID", "Hero2ClassID", "Hero1Skill1", "Summon1ClassID", "Summon2ClassID" };

	/// <summary>
	/// The tolerance is a distance: the whole difference vector must be no longer than it, not each
	/// axis within it.
	/// </summary>
	static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f)
	{
		Assert.True((expected - actual).magnitude <= tolerance,
			$"expected {expected.x},{expected.y},{expected.z} got {actual.x},{actual.y},{actual.z}");
	}

	/// <summary>
	/// Used with 1e-3 for Euler angles, which come back from quaternions with small float error.
	/// </summary>
	static void Near(float expected, float actual, double tolerance = 1e-4) { Assert.Equal(expected, actual, tolerance); }

	/// <summary>
	/// Searches inactive children too; First throws if no transform has the name, so a missing bone
	/// fails the test at this call.
	/// </summary>
	static Transform Find(Transform root, string name) { return root.GetComponentsInChildren<Transform>(true).First(t => t.name == name); }

	// The closed cells of a stage grid, row by row.
	static List<(int, int)> Cells(TestStageInfo info)
	{
		// z is the outer loop, so cells come out row by row and, within a row, by x; tests compare
		// ordered sequences, so (10, 9) comes before (9, 10).
		var cells = new List<(int, int)>();
		for (int z = 0; z < info.GridSizeZ; z++)
			for (int x = 0; x < info.GridSizeX; x++)
				if (!info.GetGrid(x, z).m_Movable) cells.Add((x, z));
		return cells;
	}

	static TestStageInfo Stage(int gridX, int gridZ, int terrainX, int terrainZ)
	{
		// A bare stage with no ground or props; its sizes are set here, before the next frame runs
		// its Start.
		var info = new GameObject("stage").AddComponent<TestStageInfo>();
		info.GridSizeX = gridX;
		info.GridSizeZ = gridZ;
		info.TerrainSizeX = terrainX;
		info.TerrainSizeZ = terrainZ;
		return info;
	}

	static GameObject Child(Component parent, string name)
	{
		var go = new GameObject(name);
		// A new GameObject sits at the origin, so the child starts at the world origin whatever
		// the parent's pose.
		go.transform.parent = parent.transform;
		return go;
	}

	// An L-shaped pathway: 10 m north, then 10 m east.
	static TestPathwayCarrier Way(GameObject go)
	{
		var way = go.AddComponent<TestPathwayCarrier>();
		// Two 10 m legs, so the path is 20 m long, the number GetLastProgress gives in the pathway
		// and round-trip tests.
		foreach (var p in new[] { Vector3.zero, new Vector3(0, 0, 10), new Vector3(10, 0, 10) }) way.AddPath(p);
		return way;
	}

	// A one-triangle "tile" under root.
	static GameObject Tile(GameObject root, out Mesh mesh)
	{
		var tile = Child(root.transform, "tile");
		// The tile keeps this exact mesh object, so the vertex-colour tests can check by reference
		// that it is put back.
		mesh = new Mesh { name = "tile", vertices = new[] { Vector3.zero, Vector3.forward, Vector3.right }, triangles = new[] { 0, 1, 2 } };
		tile.AddComponent<MeshFilter>().sharedMesh = mesh;
		return tile;
	}

	// A PROP: a flat quad at y 0.5 over x0..x1, z0..z1.
	static TestPropertyCarrier Prop(Transform stage, float x0, float z0, float x1, float z1)
	{
		var go = Child(stage, "prop");
		var pc = go.AddComponent<TestPropertyCarrier>();
		pc.m_Subject = TestPropertyCarrier.SUBJECT.PROP;
		// A quad over x0..x1 and z0..z1; over x 10..12 and z 10..11 it closes cells 10 and 11 of
		// row 10 in the rebuild test.
		go.AddComponent<MeshFilter>().sharedMesh = new Mesh
		{
			vertices = new[] { new Vector3(x0, 0.5f, z0), new Vector3(x1, 0.5f, z0), new Vector3(x1, 0.5f, z1), new Vector3(x0, 0.5f, z1) },
			triangles = new[] { 0, 2, 1, 0, 3, 2 },
		};
		// The renderer is added with the mesh; the "spot" prop in the rebuild test has neither and
		// blocks no cell.
		go.AddComponent<MeshRenderer>();
		return pc;
	}

	// Status texts never draw here (no Camera.current in OnGUI): count the waiting ones.
	static int StatusTexts()
	{
		// Reads the private list of waiting panels on the ARPGTextMesh instance; if the field is
		// renamed, GetField gives null and the next line throws.
		var field = typeof(ARPGTextMesh).GetField("m_ListTextPanel", BindingFlags.NonPublic | BindingFlags.Instance);
		return ((System.Collections.IList)field.GetValue(ARPGTextMesh.Get())).Count;
	}

	[Fact]
	public void CameraWorkPutsCameraOnRigBodyFacingTarget()
	{
		Game.NewScene();
		var hero = new GameObject("hero").transform;
		hero.position = new Vector3(10, 0, 0);
		hero.rotation = Quaternion.Euler(0, 90, 0);
		var cam = new GameObject("camera", typeof(Camera)).GetComponent<Camera>();
		// The hero is the rig's parent; "body" and "lookat" name the nodes the camera is placed on
		// and turned towards.
		var work = ARPGCameraWorkItem.Create(hero, "camerawork/camerawork01", "body", "lookat");
		work.Update(cam);
		// the rig follows the hero: body (0,5,-10) turned 90 degrees is at (0,5,0), the target at (10,1,0)
		Near(new Vector3(10, 0, 0), work.CameraAnimation.transform.position);
		Near(new Vector3(0, 5, 0), cam.transform.position);
		Near(new Vector3(10, -4, 0).normalized, cam.transform.forward);
		Assert.False(work.IsFinished());
	}

	[Fact]
	public void CameraWorkEndsAfterItsClipLengthAndRestarts()
	{
		Game.NewScene();
		var cam = new GameObject("camera", typeof(Camera)).GetComponent<Camera>();
		var work = ARPGCameraWorkItem.Create(null, "camerawork/camerawork01", "body", "lookat");
		// Four half-second frames reach the clip's length exactly, and the work is not yet
		// finished at that moment.
		Game.Frames(4, 0.5f); // t = 2: the clip's end
		Assert.False(work.IsFinished());
		work.Update(cam);
		// no parent: the rig stays put
		Near(new Vector3(0, 5, -10), cam.transform.position);
		// One more frame, t = 2.5, passes the length and the work reports finished.
		Game.Frames(1, 0.5f);
		Assert.True(work.IsFinished());
		// Once finished, Update leaves the camera where it is, so the moved position survives.
		cam.transform.position = new Vector3(1, 2, 3);
		work.Update(cam);
		Near(new Vector3(1, 2, 3), cam.transform.position);
		// Restart makes the work run its clip again, so Update places the camera on the body once
		// more.
		work.Restart();
		work.Update(cam);
		Near(new Vector3(0, 5, -10), cam.transform.position);
	}

	[Fact]
	public void ModelsFallBackWeaponsSwapAndBackgroundsAreReused()
	{
		Game.NewScene();
		var manager = ARPGObjectManager.GetManager();
		var db = ARDBAccess2.CreateDB();
		var boss = manager.GetOriginalModel("models/bossmob01");
		// An unknown path returns the same cached model, not null.
		Assert.Same(boss, manager.GetOriginalModel("models/no_such_model"));
		var hero = (GameObject)Object.Instantiate(boss, new Vector3(3, 0, 4), Quaternion.identity);
		// The sword is put under the Dummy01 bone, so it ends at the hero's position (3, 0, 4).
		manager.SwapWeapon(hero.transform, db, 70001); // model_id "sword01"
		var dummy = Find(hero.transform, "Dummy01");
		var sword = dummy.GetChild(0);
		Assert.Equal("sword01(Clone)", sword.name);
		Near(new Vector3(3, 0, 4), sword.position);
		// Swapping in the same weapon again makes a new copy; the old one is destroyed, which
		// Unity does at the end of the frame, hence the frame before the check.
		manager.SwapWeapon(hero.transform, db, 70001);
		Game.Frames(1);
		// The old sword is gone and Dummy01 holds just the new one.
		Assert.Equal((true, 1), (sword == null, dummy.childCount));

		var bg = manager.GetBGObject("stage01");
		Assert.Equal(("BG", true), (bg.name, bg.GetComponent<TestStageInfo>() != null));
		// The name is matched regardless of case: "STAGE01" gives the same object.
		Assert.Same(bg, manager.GetBGObject("STAGE01"));
		// Unloading only deactivates the background; asking again brings the same object back
		// active.
		manager.UnloadBGObject();
		Assert.False(bg.activeSelf);
		Assert.Same(bg, manager.GetBGObject("stage01"));
		Assert.True(bg.activeSelf);
		// two kept at a time: a third replaces the one unused the longest
		var second = manager.GetBGObject("stage02");
		Game.Frames(2);
		manager.GetBGObject("stage01");
		Game.Frames(2);
		var third = manager.GetBGObject("stage03");
		// stage02 is destroyed, stage01 is kept but inactive because another background is now
		// shown, and stage03 is active.
		Assert.True(second == null && bg != null && !bg.activeSelf && third.activeSelf);
	}

	[Fact]
	public void WeaponSwapDropsWeaponsItCannotAttach()
	{
		Game.NewScene();
		var manager = ARPGObjectManager.GetManager();
		var db = ARDBAccess2.CreateDB();
		// the sword is listed but there is no Dummy01: it is thrown away
		var puppet = new GameObject("puppet");
		// The motion event lists the sword as an attachment, but the puppet has no Dummy01 bone to
		// hold it.
		puppet.AddComponent<ARPGMotionEvent>().m_ListAttachmentObject.Add("models/weapon/sword01");
		manager.SwapWeapon(puppet.transform, db, 70001);
		Game.Frames(1);
		Assert.Null(GameObject.Find("sword01(Clone)"));
		// Without a bone to attach to, the call reports false.
		Assert.False(manager.SwapWeapon(puppet.transform, new GameObject("axe").transform));

		var hero = (GameObject)Object.Instantiate(manager.GetOriginalModel("models/bossmob01"));
		var dummy = Find(hero.transform, "Dummy01");
		// A DB row with no model, and then id 0, both leave the bone empty.
		manager.SwapWeapon(hero.transform, db, 70002); // a buckler: no model
		manager.SwapWeapon(hero.transform, db, 0);
		Assert.Equal(0, dummy.childCount);
		manager.SwapWeapon(hero.transform, db, 70001);
		// An id missing from the DB changes nothing: the sword held before stays.
		manager.SwapWeapon(hero.transform, db, 79999); // not in the DB: the sword stays
		Assert.Equal(1, dummy.childCount);
		// Passing no weapon takes the held one off and returns false; the removal shows only after
		// the frame's destroys.
		Assert.False(manager.SwapWeapon(hero.transform, null)); // the held one is taken off
		Game.Frames(1);
		Assert.Equal(0, dummy.childCount);
	}

	[Fact]
	public void RenderSettingCopiesAndAppliesSceneAndCamera()
	{
		Game.NewScene();
		var scene = new ARPGRenderSetting();
		// Captures the environment as it was, so the finally block can write it back after the
		// test changes RenderSettings.
		scene.CopyEnvironmentFromUnity();
		try
		{
			RenderSettings.ambientLight = new Color(0.1f, 0.2f, 0.3f, 1);
			RenderSettings.fog = true;
			RenderSettings.fogMode = FogMode.Linear;
			RenderSettings.fogColor = new Color(0.4f, 0.5f, 0.6f, 1);
			RenderSettings.fogDensity = 0.05f;
			RenderSettings.fogStartDistance = 10;
			RenderSettings.fogEndDistance = 80;
			var stage = new ARPGRenderSetting { m_CameraIsOrtho = true, m_CameraSize = 7, m_CameraFOV = 30 };
			// The stage setting captures the values just set above, plus its own camera options.
			stage.CopyEnvironmentFromUnity();
			var used = new ARPGRenderSetting();
			used.Copy(stage);
			// The original environment is applied first, so every value asserted next must come
			// from the copy's own apply, not from what was left set.
			scene.ApplyEnvironmentToUnity();
			used.ApplyEnvironmentToUnity();
			Assert.Equal((new Color(0.1f, 0.2f, 0.3f, 1), true, FogMode.Linear, new Color(0.4f, 0.5f, 0.6f, 1), 0.05f, 10f, 80f),
				(RenderSettings.ambientLight, RenderSettings.fog, RenderSettings.fogMode, RenderSettings.fogColor,
				RenderSettings.fogDensity, RenderSettings.fogStartDistance, RenderSettings.fogEndDistance));
			var cam = new GameObject("camera", typeof(Camera)).GetComponent<Camera>();
			// Worked: orthographic, size 7 and FOV 30 come from the setting, and with fog on the
			// background is the fog colour (0.4, 0.5, 0.6).
			used.ApplyCameraOption(cam);
			Assert.Equal((true, 7f, 30f, new Color(0.4f, 0.5f, 0.6f, 1)), (cam.orthographic, cam.orthographicSize, cam.fieldOfView, cam.backgroundColor));
			used.m_FogEnabled = false;
			// With fog off the background falls back to black.
			used.ApplyCameraOption(cam);
			Assert.Equal(Color.black, cam.backgroundColor);
		}
		finally { scene.ApplyEnvironmentToUnity(); }
	}

	[Fact]
	public void DamageNumberFloatsUpSquashesAndDisappears()
	{
		Game.NewScene();
		// Value -25 with a one-second life, rising 0.04, placed at (1, 2, 3) and facing back.
		ARPGTextMesh.AddTextMeshNumber(-25, 1f, 0.04f, new Vector3(1, 2, 3), Vector3.back, Vector3.one, Color.red);
		var number = GameObject.Find("number -25").transform;
		// each digit in colour, then in black 0.1 below; turned to face back
		Assert.Equal(new[] { "2", "2", "5", "5" }, number.Cast<Transform>().Select(t => t.name));
		// The last digit sits on the given position and the one before it 0.4 to its left; each
		// black copy is 0.1 lower.
		Near(new Vector3(0.6f, 2, 3), number.GetChild(0).position);
		Near(new Vector3(0.6f, 1.9f, 3), number.GetChild(1).position);
		Near(new Vector3(1, 2, 3), number.GetChild(2).position);
		Assert.Equal(Color.red, number.GetChild(0).GetComponent<Renderer>().sharedMaterial.color);
		Assert.Equal(Color.black, number.GetChild(3).GetComponent<Renderer>().sharedMaterial.color);
		Game.Frames(3, 0.25f); // rises 0.04 * 100 a second; t = 0.75: the last half second widens and flattens it
		// Worked: 0.04 * 100 = 4 units a second, so in 0.75 s y goes from 2 to 5.
		Near(new Vector3(1, 5, 3), number.position);
		// At t = 0.75 the last half second is half through: x = 2 * (1 - 0.5^1.5), about 1.29, and
		// y = sqrt(0.5), about 0.71.
		Near(new Vector3(2 * (1 - Mathf.Pow(0.5f, 1.5f)), Mathf.Sqrt(0.5f), 1), number.localScale);
		Game.Frames(2, 0.25f); // t = 1.25
		// Past its one-second life the number is destroyed.
		Assert.True(number == null);
	}

	[Fact]
	public void IconsStayPutAndStatusTextsExpireByDuration()
	{
		Game.NewScene();
		var hero = new GameObject("hero").transform;
		// A number text gets a world object named "effect 7"; the word "crit" gets none.
		ARPGTextMesh.AddTextMeshEffect("7", 1f, 0.5f, new Vector3(2, 1, 0), Vector3.back, Vector3.one, Color.green);
		ARPGTextMesh.AddTextMeshEffect("crit", 1f, 0.5f, Vector3.zero, Vector3.back, Vector3.one, Color.green);
		var icon = GameObject.Find("effect 7").transform;
		Assert.Null(GameObject.Find("effect_icon 7"));
		Assert.Null(GameObject.Find("effect crit"));
		ARPGTextMesh.AddTextPanelEffect("stpower_up", 0f, 2f, hero); // on a bone: at most 0.7 s
		ARPGTextMesh.AddTextPanelEffect("avoid", 0f, 2f, new Vector3(0, 2, 0), hero);
		// A text with no known texture adds no panel, so two are waiting.
		ARPGTextMesh.AddTextPanelEffect("no_such_text", 0f, 2f, Vector3.zero);
		Assert.Equal(2, StatusTexts());
		var status = (Dictionary<string, ARGUITexture>)typeof(ARPGTextMesh).GetField("m_TextureForStatus", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ARPGTextMesh.Get());
		// Six status textures are loaded, each 128 by 32.
		Assert.Equal(6, status.Values.Count(t => t.image != null && t.image.width == 128 && t.image.height == 32));
		Game.Frames(3, 0.25f); // t = 0.75
		// At t = 0.75 the panel on the bone, limited to 0.7 s, is gone and the other remains.
		Assert.Equal(1, StatusTexts());
		Near(new Vector3(2, 1, 0), icon.position);
		// The icon stays where it was put and is scaled to 0.4 of the given scale on each axis.
		Near(new Vector3(0.4f, 0.4f, 0.4f), icon.localScale);
		Game.Frames(2, 0.25f); // t = 1.25
		Assert.True(icon == null);
		Game.Frames(4, 0.25f); // t = 2.25
		// At t = 2.25 the two-second panel has expired as well.
		Assert.Equal(0, StatusTexts());
	}

	[Fact]
	public void SlowMotionRunsGameTimeAtItsScaleForItsDuration()
	{
		Game.NewScene();
		// Clears any scales left by an earlier test before adding new ones.
		ARPGTimeScaleManager.Restart();
		ARPGTimeScaleManager.AddTimeScale(0.5f, 1f);
		// The first frame runs at scale 1, so game time is 0.25 and the slow scale applies from
		// then.
		Game.Frames(1, 0.25f);
		Assert.Equal(0.5f, Time.timeScale);
		// Six frames at half speed add 6 * 0.125 = 0.75, reaching t = 1, the end of the slow
		// motion, and it still holds there.
		Game.Frames(6, 0.25f); // t = 0.25 + 6 * 0.125: still slow at its end
		Assert.Equal((1f, 0.5f), (Time.time, Time.timeScale));
		Game.Frames(1, 0.25f);
		// The next frame adds 0.125 at the old scale, then the scale returns to 1.
		Assert.Equal((1.125f, 1f), (Time.time, Time.timeScale));
	}

	[Fact]
	public void TimeScalePauseBeatsSlowMotionWhichBeatsFastMotion()
	{
		Game.NewScene();
		ARPGTimeScaleManager.Restart();
		ARPGTimeScaleManager.AddTimeScale(2f, 10f);
		// A duration of 0 is raised to 0.1 s, as GetLatestTimeScale then reports.
		ARPGTimeScaleManager.AddTimeScale(0.25f, 0f); // lasts at least 0.1 s
		float start, duration;
		ARPGTimeScaleManager.GetLatestTimeScale(out start, out duration);
		Assert.Equal((0f, 0.1f), (start, duration));
		Game.Frames(1, 0.0625f); // t = 0.0625
		// Slow motion wins over the fast 2x scale while both are active.
		Assert.Equal(0.25f, Time.timeScale);
		Game.Frames(1, 0.25f); // t = 0.125
		// This frame adds 0.25 * 0.25 = 0.0625, reaching t = 0.125, past the 0.1 s of slow motion,
		// so the fast scale takes over.
		Assert.Equal(2f, Time.timeScale);
		ARPGTimeScaleManager.SetTimePause(true);
		Game.Frames(2, 0.25f);
		// Worked: the first paused frame still adds 0.25 * 2 = 0.5 (0.125 + 0.5 = 0.625), since
		// pausing shows from the next frame; the second adds nothing.
		Assert.Equal((0f, 0.625f), (Time.timeScale, Time.time)); // the clock stands
		ARPGTimeScaleManager.SetTimePause(false);
		Game.Frames(1, 0.25f);
		// Unpausing brings back the fast scale, whose ten seconds are not over.
		Assert.Equal(2f, Time.timeScale);
		ARPGTimeScaleManager.Restart();
		// Restart drops every scale at once, and the next frame keeps 1.
		Assert.Equal(1f, Time.timeScale);
		Game.Frames(1, 0.25f);
		Assert.Equal(1f, Time.timeScale);
	}

	[Fact]
	public void BattleStartReadsSavedPartyAndBacksUpGameData()
	{
		Game.NewScene();
		// Logs in so ARPGNetwork holds the account's characters and money.
		Game.LogIn();
		var db = ARDBAccess2.CreateDB();
		var hero = ARPGNetwork.GetCharacter(30001);
		// Kept so the finally block can undo the experience change below.
		int level = hero.level, exp = hero.experience;
		try
		{
			// the party as SceneLobby03.SaveLobbyDataToPrefab saves it
			foreach (var key in PartyKeys) PlayerPrefs.DeleteKey(key);
			// With no Hero1ClassID saved there is no avatar.
			Assert.Null(ARPGAvatarInfo.Create(1, db));
			// An id that is not a character also gives no avatar.
			PlayerPrefs.SetInt("Hero1ClassID", 9999); // not a character
			Assert.Null(ARPGAvatarInfo.Create(1, db));
			foreach (var (key, id) in new[] { ("Hero1ClassID", 30001), ("Hero1Skill1", 40011), ("Hero2ClassID", 30002), ("Summon1ClassID", 60001), ("Summon2ClassID", 0) })
				PlayerPrefs.SetInt(key, id);
			// Index 1 reads the Hero1 keys for the hero and its skill; the summons come from the
			// Summon keys.
			var avatar = ARPGAvatarInfo.Create(1, db);
			Assert.Equal((30001, "icon01"), (avatar.ClassID, avatar.IconPath));
			// Unset skill slots and a summon id of 0 read as 0, and their icon paths are null.
			Assert.Equal(new[] { 40011, 0, 60001, 0 }, avatar.SkillClassID.Concat(avatar.SummonClassID));
			Assert.Equal(new[] { "icon01", null, "icon01", null }, avatar.SkillIconPath.Concat(avatar.SummonIconPath));

			var backup = new ARPGBackupGameData();
			// Copies money and character levels and experience at this moment.
			backup.CreateNewImport();
			// Changed after the copy, so the backup must still hold the old experience.
			hero.experience += 50; // a battle's gain leaves the backup
			Assert.Equal((ARPGNetwork.MoneySilver, ARPGNetwork.MoneyGold), (backup.silver, backup.gold));
			Assert.Equal((exp, level), (backup.GetCharacterExp(30001), backup.GetCharacterLevel(30001)));
			Assert.Equal(ARPGNetwork.GetCharacter(30002).level, backup.GetCharacterLevel(30002));
			Assert.Equal(ARPGNetwork.GetCharacter(60001).experience, backup.GetCharacterExp(60001));
			// An id with no character gives -1.
			Assert.Equal(-1, backup.GetCharacterExp(0));
		}
		finally
		{
			hero.experience = exp;
			foreach (var key in PartyKeys) PlayerPrefs.DeleteKey(key);
		}
	}

	[Fact]
	public void SkillCooldownEndsStrictlyAfterItsDuration()
	{
		Game.NewScene();
		var status = new ARPGCoolDownStatus();
		// A skill that was never used is ready, and has no cooldown entry.
		Assert.True(status.CheckCoolDown(40011));
		Assert.Null(status.GetCoolDown(40011));
		// Cooling from now (t = 0) for 2 s.
		status.SetCoolDown(40011, Time.time, 2f);
		Assert.False(status.CheckCoolDown(40011));
		Game.Frames(2, 0.5f); // t = 1
		// Worked: at t = 1 of 2 s, the ratio is 0.5.
		Assert.Equal(0.5f, status.GetCoolDown(40011).ratio);
		Game.Frames(2, 0.5f); // t = 2: still cooling
		// Exactly at the end the cooldown is not over: it ends strictly after its duration.
		Assert.Equal((false, false), (status.CheckCoolDown(40011), status.GetCoolDown(40011).IsFinished(Time.time)));
		Game.Frames(1, 0.5f);
		// At t = 2.5 it is ready and the ratio stays at 1 past the end.
		Assert.Equal((true, 1f), (status.CheckCoolDown(40011), status.GetCoolDown(40011).ratio));
		status.SetCoolDown(40011, Time.time, 1f); // used again: replaced
		// A new cooldown replaces the old one: 2.5 + 1 = 3.5.
		Assert.Equal((false, 3.5f), (status.CheckCoolDown(40011), status.GetCoolDown(40011).finish));
		Assert.True(status.CheckCoolDown(40012));
	}

	[Fact]
	public void StageRuleFromFileSpawnsFromItsStart()
	{
		Game.NewScene();
		// The rules file is a JSON object keyed by stage ID as a string.
		var rules = (Dictionary<string, object>)MiniJSON.Json.Deserialize(Resources.Load<TextAsset>("TextAsset/_gamerule").text);
		var db = ARDBAccess2.CreateDB(); // every stage the lobby starts before the licence lock has its row, rule and chapter titles
		// Worked: 111010 % 1000 = 10, then 10 / 10 = 1, so 410001 and 411001 must exist; 111060
		// gives 410006 and 411006.
		Assert.All(new[] { 111010, 111020, 111030, 111040, 111050, 111060 }, stage => Assert.True(db.IsExist(stage) && rules.ContainsKey("" + stage)
			&& db.IsExist(410000 + stage % 1000 / 10) && db.IsExist(411000 + stage % 1000 / 10)));
		var go = TestGameRuleCarrier.Deserialize((Dictionary<string, object>)rules["111010"]);
		var rule = go.GetComponent<TestGameRuleCarrier>();
		Game.Frames(1, 1f); // Start: the rule's clock starts at 1
		Assert.Equal(("_gamerule", "stage01"), (go.name, rule.IntegratedStageName));
		// A group is ally to itself, group 1 is enemy to group 2, and group 0 is neutral.
		Assert.Equal((Faction.ALLY, Faction.ENEMY, Faction.NEUTRAL), (rule.GetFaction(2, 2), rule.GetFaction(1, 2), rule.GetFaction(0, 2)));
		var pathway = go.GetComponentInChildren<TestPathwayCarrier>();
		Near(30.809624f, pathway.GetLastProgress());
		Near(new Vector3(20, 0, 6), pathway.GetLastPosition());
		// 0.75 s frames: a slime at 1, 4 and 7 s
		var frames = new List<int>();
		// Frame k covers [1 + 0.75k, 1 + 0.75(k + 1)) on the rule's clock.
		for (int k = 0; k < 14; k++)
			foreach (var spawn in rule.GetSpawn(1 + k * 0.75f, 1 + (k + 1) * 0.75f))
			{
				Assert.Equal((50001, 2, 0, 1), (spawn.classid, spawn.groupid, spawn.pathway, spawn.count));
				frames.Add(k);
			}
		// Worked: the slime at 1 s is due at clock 2, inside frame 1, [1.75, 2.5); 4 s gives clock
		// 5 in frame 5 and 7 s gives clock 8 in frame 9.
		Assert.Equal(new[] { 1, 5, 9 }, frames);
	}

	[Fact]
	public void SpawnCountsFollowTheIntervalsInEachFrame()
	{
		Game.NewScene();
		var spawn = new SpawnInfo { TimeToStart = 1, Duration = 8, Interval = 2, ClassID = 50001 };
		// GetSpawn gives null for a frame holding no moment, counted here as 0.
		Func<float, float, int> count = (from, to) => { var item = spawn.GetSpawn(from, to); return item == null ? 0 : item.count; };
		// moments 1, 3, 5, 7, 9, each counted in the frame [from, to) holding it
		Assert.Equal(0, count(0, 0.5f));
		Assert.Equal(1, count(0.5f, 1.5f));
		// [2.5, 5.5) holds moments 3 and 5.
		Assert.Equal(2, count(2.5f, 5.5f));
		// Moment 9 is 1 + 8, the end of the duration, and still spawns.
		Assert.Equal(1, count(8.5f, 9.5f));
		Assert.Equal(0, count(9.5f, 12));
	}

	[Fact]
	public void WavesGroupCloseSpawnsAndReportTheCurrentWave()
	{
		Game.NewScene();
		var rule = new GameObject("rule").AddComponent<TestGameRuleCarrier>();
		rule.m_ListSpawn = new[] {
			new SpawnInfo { TimeToStart = 2, Duration = 5, Interval = 1 },
			new SpawnInfo { TimeToStart = 10, Duration = 20, Interval = 1, SpawnType = SpawnInfo.TYPE.BOSS },
			new SpawnInfo { TimeToStart = 40, Duration = 5, Interval = 1 } };
		// The boss spawn at 10 joins the first wave; the spawn at 40 starts a second.
		var waves = rule.CreateWaveInfo();
		// a spawn within 15 s of the previous joins its wave
		Assert.Equal(2, waves.Count);
		// Before any wave has started, the type reads NORMAL.
		Assert.Equal(SpawnInfo.TYPE.NORMAL, waves.GetTimeCurrentWaveType(1));
		// The first wave ends when its boss does: 10 + 20 = 30.
		Assert.Equal((30f, SpawnInfo.TYPE.BOSS), (waves.GetTimeCurrentWaveFinish(5), waves.GetTimeCurrentWaveType(5)));
		Assert.Equal((45f, SpawnInfo.TYPE.NORMAL), (waves.GetTimeCurrentWaveFinish(50), waves.GetTimeCurrentWaveType(50)));
		waves.GetWaveInfo(1, out int wave, out float prev, out float next);
		// At t = 1 no wave has started: wave 0, with the first start at 2 next.
		Assert.Equal((0, 0f, 2f), (wave, prev, next));
		waves.GetWaveInfo(5, out wave, out prev, out next);
		Assert.Equal((1, 2f, 40f), (wave, prev, next));
		waves.GetWaveInfo(50, out wave, out prev, out next); // past the last start: the last wave
		// After the last start, previous and next are both 40.
		Assert.Equal((2, 40f, 40f), (wave, prev, next));
	}

	[Fact]
	public void GameRuleRoundTripsThroughSerialization()
	{
		Game.NewScene();
		var go = new GameObject("rule");
		var rule = go.AddComponent<TestGameRuleCarrier>();
		rule.IntegratedStageName = "stage01";
		rule.UseCustomRenderSetting = true;
		rule.m_RenderSetting = new ARPGRenderSetting { m_FogEnabled = true, m_FogMode = FogMode.Linear, m_FogColor = new Color(0.25f, 0.5f, 0.75f, 1) };
		rule.m_ListSpawn = new[] { new SpawnInfo { TimeToStart = 2.5f, Duration = 10, SpawnType = SpawnInfo.TYPE.BOSS, ClassID = 51001, Interval = 0.5f, Pathway = 1, GroupID = 3 } };
		// Sets only the 3-to-4 relation; the reverse stays ENEMY after the round trip.
		rule.SetFaction(3, 4, Faction.ALLY);
		var way = Way(Child(go.transform, "way"));
		var crate = Child(go.transform, "crate").AddComponent<TestPropertyCarrier>();
		crate.transform.position = new Vector3(5, 1, 7);
		crate.transform.rotation = Quaternion.Euler(0, 90, 0);
		crate.transform.localScale = new Vector3(2, 2, 2);
		crate.m_Subject = TestPropertyCarrier.SUBJECT.PROP;
		crate.Add("hp", PType.INTEGER, 40);
		crate.Add("label", PType.STRING, "crate");
		crate.Add("size", PType.SIZE, new Vector2(2, 3));
		Child(go.transform, "marker"); // no carrier: not written
		Child(go.transform, "trap").AddComponent<TestTriggerCarrier>();

		// Serialized to JSON text and read back, so the values must survive MiniJSON's types, not
		// just the dictionary.
		string json = MiniJSON.Json.Serialize(TestGameRuleCarrier.Serialize(go));
		var copy = TestGameRuleCarrier.Deserialize((Dictionary<string, object>)MiniJSON.Json.Deserialize(json));
		var rule2 = copy.GetComponent<TestGameRuleCarrier>();
		Assert.Equal(("stage01", true), (rule2.IntegratedStageName, rule2.UseCustomRenderSetting));
		var rs = rule2.m_RenderSetting;
		Assert.Equal((true, FogMode.Linear, new Color(0.25f, 0.5f, 0.75f, 1)), (rs.m_FogEnabled, rs.m_FogMode, rs.m_FogColor));
		var s = Assert.Single(rule2.m_ListSpawn);
		Assert.Equal((2.5f, 10f, SpawnInfo.TYPE.BOSS, 51001, 0.5f, 1, 3), (s.TimeToStart, s.Duration, s.SpawnType, s.ClassID, s.Interval, s.Pathway, s.GroupID));
		Assert.Equal((Faction.ALLY, Faction.ENEMY), (rule2.GetFaction(3, 4), rule2.GetFaction(4, 3)));
		// Children come back in their order; "marker" had no carrier and is gone.
		Assert.Equal(new[] { "way", "crate", "trap" }, copy.transform.Cast<Transform>().Select(t => t.name));

		var way2 = copy.transform.GetChild(0).GetComponent<TestPathwayCarrier>();
		Assert.Equal(way.m_ListPath, way2.m_ListPath);
		Near(20f, way2.GetLastProgress());
		// The pathway's position is again the mean of its points, not a stored transform.
		Near(new Vector3(10f / 3, 0, 20f / 3), way2.transform.position);
		var crate2 = copy.transform.GetChild(1).GetComponent<TestPropertyCarrier>();
		Near(new Vector3(5, 1, 7), crate2.transform.position);
		// Compared with 1e-3 because the angle comes back through a quaternion.
		Near(new Vector3(0, 90, 0), crate2.transform.eulerAngles, 1e-3f);
		Near(new Vector3(2, 2, 2), crate2.transform.localScale);
		Assert.Equal(TestPropertyCarrier.SUBJECT.PROP, crate2.m_Subject);
		// The integer, string and Vector2 come back as those types.
		Assert.Equal(new object[] { 40, "crate", new Vector2(2, 3) }, crate2.m_ItemCarrier.Select(i => i.value));
		Assert.NotNull(copy.transform.GetChild(2).GetComponent<TestTriggerCarrier>());
	}

	[Fact]
	public void ConversationReadsDbLinesOrFallsBack()
	{
		Game.NewScene();
		var language = SceneLobby03.OptionLanguage;
		// Makes the conversation read the English text column.
		SceneLobby03.OptionLanguage = SystemLanguage.English;
		try
		{
			// The row's text is speaker;line pairs: two lines here.
			ARDBAccess2.CreateDB().AddDB("{\"300900003\":\"30001;Hello;30002;Hi\"}"); // text_en of row 300900
			var talk = new TestGameRuleCarrier.ConversationData { m_ConversationClassID = 300900 };
			var line = talk.GetConversation();
			Assert.Equal((30001, "Hello"), (line.m_CharacterID, line.m_Text));
			Assert.True(talk.SetNextConversation());
			line = talk.GetConversation();
			Assert.Equal((30002, "Hi"), (line.m_CharacterID, line.m_Text));
			// After the last line there is no next one, and GetConversation gives null.
			Assert.False(talk.SetNextConversation());
			Assert.Null(talk.GetConversation());
			// no speaker;line list, or no text: said missing by the first hero
			line = new TestGameRuleCarrier.ConversationData { m_ConversationClassID = 300001 }.GetConversation();
			// A row without a speaker;line list is said by character 30001 with the fallback text.
			Assert.Equal((30001, "no text or missing - Marma Story"), (line.m_CharacterID, line.m_Text));
			line = new TestGameRuleCarrier.ConversationData { m_ConversationClassID = 399999 }.GetConversation();
			// For an ID missing from the DB nothing follows the fallback prefix.
			Assert.Equal("no text or missing - ", line.m_Text);
		}
		finally { SceneLobby03.OptionLanguage = language; }
	}

	[Fact]
	public void MonsterWalksThePathwayAndLoops()
	{
		Game.NewScene();
		Way(new GameObject("pathway"));
		var monster = new GameObject("slime").AddComponent<TestMonster01>();
		// Moves 5 m a second; Start runs in the same frame.
		Game.Frames(1, 1f); // Start, then 5 m along the curve
		Near(new Vector3(-0.625f, 0, 5), monster.transform.position);
		var shadow = GameObject.Find("genshadow01(Clone)").transform;
		// The shadow object follows the monster's position.
		Near(monster.transform.position, shadow.position);
		Game.Frames(1, 1f); // the corner, facing north-east
		Near(new Vector3(0, 0, 10), monster.transform.position);
		// At the corner it faces halfway between north and east.
		Near(45f, monster.transform.eulerAngles.y, 1e-3);
		Game.Frames(2, 1f); // the end, facing east
		Near(new Vector3(10, 0, 10), monster.transform.position);
		Near(90f, monster.transform.eulerAngles.y, 1e-3);
		// Worked: 25 m on a 20 m path loops round to 5 m.
		Game.Frames(1, 1f); // 25 m: round again to 5 m
		Near(new Vector3(-0.625f, 0, 5), monster.transform.position);
		Object.Destroy(monster.gameObject);
		Game.Frames(1);
		// The shadow is destroyed along with its monster.
		Assert.True(shadow == null);
	}

	[Fact]
	public void PathwayProgressGivesPositionsDistancesAndLimits()
	{
		Game.NewScene();
		var one = new GameObject("one").AddComponent<TestPathwayCarrier>();
		one.AddPath(Vector3.one);
		// A single point is not a valid path and has no length.
		Assert.Equal((false, 0f), (one.IsValid(), one.GetLastProgress()));
		var way = Way(new GameObject("way"));
		Near(new Vector3(10f / 3, 0, 20f / 3), way.transform.position); // the mean of its points
		Assert.Equal(20f, way.GetLastProgress());
		Action<float, bool, Vector3, Vector3> at = (progress, curved, position, direction) =>
		{
			Vector3 pos, dir;
			way.ComputePosition(progress, curved, out pos, out dir);
			Near(position, pos);
			Near(direction, dir);
		};
		// Worked: 15 m is 5 m along the second, eastward leg.
		at(15, false, new Vector3(5, 0, 10), Vector3.right);
		// Progress past the end clamps to the last point; below zero clamps to the first.
		at(100, false, new Vector3(10, 0, 10), Vector3.right);
		at(-5, false, Vector3.zero, Vector3.forward);
		// Worked, with the first point also used as the point before it: x = 0.5 * (-10 * 0.25 +
		// 10 * 0.125) = -0.625, z = 0.5 * (10 * 0.5 + 30 * 0.25 - 20 * 0.125) = 5.
		at(5, true, new Vector3(-0.625f, 0, 5), new Vector3(-2.5f, 0, 25).normalized); // Catmull-Rom
		float along;
		Vector3 forward, norm;
		// The point (3, 0, 5) is 3 m to the right of the first leg, 5 m along it.
		Near(3f, way.GetDistance(new Vector3(3, 0, 5), out along, out forward, out norm));
		Near(5f, along);
		Near(Vector3.forward, forward);
		Near(Vector3.right, norm);
		// a route ends before the first point past its length
		var track = new ComputeTrackWay();
		// Sets a length of 15 for the route before its points are added.
		track.Reset(15);
		track.AddRoute(way.m_ListPath.ToArray());
		// The next point would be at 20 m, past 15, so the route stops at 10 m.
		Assert.Equal(10f, track.GetLastProgress());
		Near(new Vector3(0, 0, 10), track.GetLastPosition());
	}

	[Fact]
	public void PropertyBagAddsReplacesRenamesRemovesAndCopies()
	{
		Game.NewScene();
		var crate = new GameObject("crate").AddComponent<TestPropertyCarrier>();
		crate.Add("speed", PType.SPEED, 2.5f);
		crate.Add("nocollision", PType.BOOLEAN, true);
		crate.Add("label", PType.STRING, "crate");
		// The existing entry keeps its place but takes the new type, and the int 4 reads back as
		// 4f.
		crate.Add("speed", PType.FLOAT, 4); // same name: retyped, replaced
		Assert.Equal(3, crate.m_ItemCarrier.Count);
		Assert.Equal(PType.FLOAT, crate.m_ItemCarrier[0].type);
		Assert.Equal(4f, crate.Get("speed"));
		// Renames the entry and keeps its value.
		crate.Replace("label", "title");
		Assert.False(crate.Contains("label"));
		Assert.Equal("crate", crate.Get("title"));
		var copy = new GameObject("copy").AddComponent<TestPropertyCarrier>();
		// The copy has its own items: removing from the crate below leaves it unchanged.
		copy.Reset(crate);
		crate.Remove("title");
		Assert.Null(crate.Get("title"));
		Assert.Equal(new object[] { 4f, true, "crate" }, copy.m_ItemCarrier.Select(i => i.value));
		// Without a source, Reset empties the bag.
		copy.Reset();
		Assert.Empty(copy.m_ItemCarrier);
	}

	[Fact]
	public void PropertyValuesKeepOnlyWhatTheirTypeAllows()
	{
		Game.NewScene();
		var bag = new GameObject("bag").AddComponent<TestPropertyCarrier>();
		var rock = new GameObject("rock");
		var tex = new Texture2D(4, 4);
		bag.Add("count", PType.INTEGER, 7);
		bag.Add("text", PType.STRING, 12);
		bag.Add("flag", PType.BOOLEAN, 1);
		bag.Add("size", PType.SIZE, new Vector2(2, 3));
		bag.Add("size3", PType.SIZE, new Vector3(2, 3, 4));
		bag.Add("obj", PType.OBJECT, rock);
		bag.Add("objtex", PType.OBJECT, tex);
		bag.Add("tex", PType.TEXTURE, tex);
		bag.Add("texobj", PType.TEXTURE, rock);
		bag.Add("call", PType.RPCCALL, "OnOpen");
		// Worked: the string type turns 12 into "12", the boolean type takes only a bool, so 1
		// reads false, and a Vector3 size, a texture as object or an object as texture read as
		// their defaults.
		Assert.Equal(new object[] { 7, "12", false, new Vector2(2, 3), Vector2.zero, rock, null, tex, null, "OnOpen", null },
			new[] { "count", "text", "flag", "size", "size3", "obj", "objtex", "tex", "texobj", "call", "missing" }.Select(bag.Get));
	}

	[Fact]
	public void StageGridIsRebuiltFromItsGroundAndRock()
	{
		Game.NewScene();
		var bg = ARPGObjectManager.GetManager().GetBGObject("stage01");
		var info = bg.GetComponent<TestStageInfo>();
		// Start rebuilds the grid from the ground and the rock.
		Game.Frames(1); // Start: Reset
		// ground over the whole grid: only the rock's cells x 14..17, z 20..22 close
		Assert.Equal(Enumerable.Range(20, 3).SelectMany(z => Enumerable.Range(14, 4).Select(x => (x, z))), Cells(info));
		Assert.False(info.GetGrid(0, 0).m_BlankGrid);
		// (17.9, 22.9) is in cell (17, 22), closed; x 18.1 is past the rock.
		Assert.False(info.IsOpenPlace(new Vector3(17.9f, 0, 22.9f)));
		Assert.True(info.IsOpenPlace(new Vector3(18.1f, 0, 21)));
		// From cell (12, 21) the nearest closed cell is (14, 21), 2 cells away.
		Near(2f, info.GetNearestClosedPlace(new Vector3(12.5f, 0, 21.5f)));
		Assert.Empty(bg.GetComponentsInChildren<MeshCollider>()); // its colliders are gone
	}

	[Fact]
	public void StageRebuildBlanksCellsOffTheGroundAndClosesGaps()
	{
		Game.NewScene();
		var info = Stage(44, 40, 40, 40);
		var ground = Child(info, "ground");
		ground.AddComponent<TestPropertyCarrier>().m_Subject = TestPropertyCarrier.SUBJECT.BACKGROUNDBOTTOM;
		// Worked: a grid 44 wide with 40 m of terrain centred leaves (44 - 40) / 2 = 2 cells at
		// each side.
		ground.AddComponent<TestTerrainDetailCarrier>(); // 40 x 40 centred: x 2..42
		Prop(info.transform, 10, 10, 12, 11);
		Prop(info.transform, 13, 10, 15, 11);
		Prop(info.transform, 30, 30, 32, 31).Add("nocollision", PType.BOOLEAN, true);
		Child(info, "spot").AddComponent<TestPropertyCarrier>().m_Subject = TestPropertyCarrier.SUBJECT.PROP; // no mesh: blocks nothing
		Game.Frames(1);
		// Columns off the ground are blank and closed on every row.
		foreach (int x in new[] { 0, 1, 42, 43 })
			for (int z = 0; z < 40; z++)
				Assert.Equal((true, false), (info.GetGrid(x, z).m_BlankGrid, info.GetGrid(x, z).m_Movable));
		// props close x 10..11 and 13..14 of row 10, and the gap between
		Assert.Equal(new[] { 10, 11, 12, 13, 14 }, Cells(info).Where(c => c.Item2 == 10 && c.Item1 >= 2 && c.Item1 < 42).Select(c => c.Item1));
		// 4 blank columns * 40 rows = 160, plus the 5 cells of row 10.
		Assert.Equal(160 + 5, Cells(info).Count);
		// The prop marked nocollision closes no cell.
		Assert.True(info.IsOpenPlace(new Vector3(30.5f, 0, 30.5f))); // no collision
	}

	[Fact]
	public void StageBrushNearestBlockAndGridEdges()
	{
		Game.NewScene();
		var info = Stage(40, 40, 0, 0);
		// Opens every cell, so only the brushes below close any.
		info.ClearAllPlace(true);
		// brush 2 closes a plus of five cells, brush 1 one cell
		info.SetOpenPlace(new Vector3(10.5f, 0, 10.5f), false, 2);
		info.SetOpenPlace(new Vector3(30.5f, 0, 30.5f), false, 1);
		Assert.Equal(new[] { (10, 9), (9, 10), (10, 10), (11, 10), (10, 11), (30, 30) }, Cells(info));
		Near(1f, info.GetNearestClosedPlace(new Vector3(12.5f, 0, 10.5f)));
		// Nothing closed within 5 cells: the result is that search limit, 5 * sqrt(2).
		Near(Mathf.Sqrt(50), info.GetNearestClosedPlace(new Vector3(20.5f, 0, 20.5f))); // none within 5 cells
		// A point off the grid gives 0.
		Assert.Equal(0f, info.GetNearestClosedPlace(new Vector3(45, 0, 5)));
		info.SetOpenPlace(new Vector3(10.5f, 0, 10.5f), true, 2);
		// The cells of the plus that fall off the grid are dropped.
		info.SetOpenPlace(new Vector3(0.5f, 0, 0.5f), false, 2); // at the corner it keeps to the grid
		Assert.Equal(new[] { (0, 0), (1, 0), (0, 1), (30, 30) }, Cells(info));
		// Points past the grid's edge are not open.
		Assert.False(info.IsOpenPlace(new Vector3(40, 0, 5)));
		Assert.False(info.IsOpenPlace(new Vector3(5, 0, -1.5f)));
		// Drops x and z to whole numbers and keeps y.
		Near(new Vector3(3, 1.2f, 5), TestStageInfo.GetSnapPosition(new Vector3(3.7f, 1.2f, 5.9f)));
	}

	[Fact]
	public void TerrainGroundIsARaisedRimPlaneCentredOnTheGrid()
	{
		Game.NewScene();
		var info = Stage(40, 40, 40, 40);
		info.TerrainEdgeHeight = 2;
		info.TerrainTextureWidth = 8;
		var ground = Child(info, "ground");
		var terrain = ground.AddComponent<TestTerrainDetailCarrier>(); // Awake loads the ground
		var mesh = ground.GetComponent<MeshFilter>().sharedMesh;
		// Worked: 11 * 11 = 121 vertices; 10 * 10 quads * 2 triangles * 3 = 600 indices.
		Assert.Equal((121, 600), (mesh.vertexCount, mesh.triangles.Length)); // 10 x 10 quads of 4 m
		Near(new Vector3(20, 0, 20), ground.transform.position);
		// Vertices go row by row, 11 to a row: index 0 is a corner, 5 an edge's middle, 12 and 13
		// the second row, 60 the centre.
		Near(new Vector3(-20, 2, -20), mesh.vertices[0]);
		Near(new Vector3(0, 2, -20), mesh.vertices[5]);
		Near(new Vector3(-16, 2, -16), mesh.vertices[12]);
		// One cell further in, the rim is gone and the ground is flat.
		Near(new Vector3(-12, 0, -16), mesh.vertices[13]);
		Near(Vector3.zero, mesh.vertices[60]);
		var material = ground.GetComponent<MeshRenderer>().sharedMaterial;
		// The decal texture and the detail width both take the stage's texture width, 8.
		Assert.Equal(("Custom01/Image/TextureDecal", 8, 8), (material.shader.name, material.mainTexture.width, terrain.TextureDetailWidth));
	}

	[Fact]
	public void TerrainPlaneShapesAndGroundLifecycle()
	{
		Game.NewScene();
		var pit = TestTerrainDetailCarrier.CreateNewPlaneMeshAsset("pit", 40, 40, -2);
		// a sunken rim is not clamped: corners sink deepest
		Near(-2 * (Mathf.Sqrt(2) - 0.9f) * 10, pit.vertices[0].y, 1e-3);
		// An edge's middle is exactly the rim height.
		Near(-2f, pit.vertices[5].y);
		Near(-2 * (Mathf.Sqrt(1.024f) - 0.9f) * 10, pit.vertices[12].y, 1e-3);
		Assert.Equal(0f, pit.vertices[60].y);
		// quads split along alternating diagonals
		Assert.Equal(new[] { 1, 0, 11, 1, 11, 12, 1, 12, 13, 1, 13, 2 }, pit.triangles.Take(12));
		var strip = TestTerrainDetailCarrier.CreateNewPlaneMeshAsset("strip", 40, 20, 0);
		// Worked: 40 by 20 at 4 m gives 11 * 6 = 66 vertices and 10 * 5 * 6 = 300 indices.
		Assert.Equal((66, 300), (strip.vertexCount, strip.triangles.Length));
		Near(new Vector3(20, 0, 10), strip.vertices[65]);
		Assert.All(strip.normals, n => Near(Vector3.up, n));

		// Without a stage above it, no MeshFilter is added.
		Assert.Null(new GameObject("lone").AddComponent<TestTerrainDetailCarrier>().GetComponent<MeshFilter>()); // no stage above
		var info = Stage(40, 40, 40, 40);
		var ground = Child(info, "ground");
		var terrain = ground.AddComponent<TestTerrainDetailCarrier>();
		var first = ground.GetComponent<MeshFilter>().sharedMesh;
		// Passing false does nothing outside the editor: the mesh stays.
		terrain.LoadGround(false); // editor only
		Assert.Same(first, ground.GetComponent<MeshFilter>().sharedMesh);
		terrain.LoadGround();
		var second = ground.GetComponent<MeshFilter>().sharedMesh;
		Game.Frames(1);
		// A new load destroys the previous mesh.
		Assert.True(first == null);
		Object.Destroy(info.gameObject);
		Game.Frames(2);
		// Destroying the stage destroys the ground's mesh as well.
		Assert.True(second == null); // its mesh goes with it
	}

	[Fact]
	public void VertexColourMeshIsAppliedAndReverted()
	{
		Game.NewScene();
		var deco = new GameObject("deco");
		Mesh mesh;
		var tile = Tile(deco, out mesh);
		var mat = new Material(Shader.Find("Custom01/VertexLitDecal")) { name = "tilemat" };
		var filter = tile.GetComponent<MeshFilter>();
		var renderer = tile.AddComponent<MeshRenderer>();
		renderer.sharedMaterials = new[] { mat };
		var collider = tile.AddComponent<MeshCollider>();
		collider.sharedMesh = mesh;
		var carrier = deco.AddComponent<TestMeshDetailCarrier>();
		var colours = new[] { Color.red, Color.green, Color.white };
		carrier.AddColorBuffer(tile, colours);
		// The colours are applied in Start, on the next frame.
		Game.Frames(1); // Start applies them
		var painted = filter.sharedMesh;
		// A copy of the mesh is made and named with a "volatile_" prefix.
		Assert.Equal("volatile_tile", painted.name);
		Assert.Equal(colours, painted.colors);
		Assert.Equal(mesh.vertices, painted.vertices);
		Assert.Equal(new[] { 0, 1, 2 }, painted.triangles);
		// The collider uses the painted copy too.
		Assert.Same(painted, collider.sharedMesh);
		// The material is copied with the matching vertex-colour shader; the original keeps its
		// shader.
		Assert.Equal(("volatile_tilemat", "Custom01/VertexColorDecal"), (renderer.sharedMaterial.name, renderer.sharedMaterial.shader.name));
		Assert.Equal("Custom01/VertexLitDecal", mat.shader.name);
		Assert.True(carrier.UsingVertexColor);
		carrier.RevertVertexColor();
		// Revert puts back the original mesh, collider mesh and material, and destroys the painted
		// copy.
		Assert.Equal(new Object[] { mesh, mesh, mat }, new Object[] { filter.sharedMesh, collider.sharedMesh, renderer.sharedMaterial });
		Assert.True(painted == null);
		Assert.False(carrier.UsingVertexColor);
	}

	[Fact]
	public void VertexColourSkipsUnfitBuffersAndMapsShadersPerMaterial()
	{
		Game.NewScene();
		var deco = new GameObject("deco");
		Mesh mesh;
		var tile = Tile(deco, out mesh);
		var renderer = tile.AddComponent<MeshRenderer>();
		var ab = new Material(Shader.Find("Custom01/VertexLitAB"));
		var other = new Material(Shader.Find("Custom01/Image/Decal"));
		renderer.sharedMaterials = new[] { ab, null, other };
		var carrier = deco.AddComponent<TestMeshDetailCarrier>();
		// A tile without a renderer gets only its mesh changed.
		carrier.AddColorBuffer(Tile(deco, out _), new[] { Color.red, Color.green, Color.white }); // no renderer: mesh only
		carrier.AddColorBuffer(tile, new[] { Color.red, Color.green, Color.white });
		// Worked: the second buffer for the tile replaces the first; its 2 colours do not fit 3
		// vertices, so none are applied.
		carrier.AddColorBuffer(tile, new[] { Color.red, Color.green }); // replaces it; 2 colours, 3 vertices
		Game.Frames(1);
		var painted = tile.GetComponent<MeshFilter>().sharedMesh;
		Assert.Equal("volatile_tile", painted.name);
		Assert.Empty(painted.colors);
		var mats = renderer.sharedMaterials;
		// Each material slot is mapped to its own shader; null stays null and a shader with no
		// match keeps its name.
		Assert.Equal(("Custom01/VertexColorAB", null, "Custom01/Image/Decal"), (mats[0].shader.name, mats[1], mats[2].shader.name));
		// Even an unchanged material is a copy.
		Assert.NotSame(other, mats[2]);
		// Destroying the carrier restores the original mesh and materials.
		Object.Destroy(carrier); // puts the originals back
		Game.Frames(1);
		Assert.Same(mesh, tile.GetComponent<MeshFilter>().sharedMesh);
		Assert.Equal(new[] { ab, null, other }, renderer.sharedMaterials);
	}

	[Fact]
	public void RpcItemBindsByNameAndEventItemTellsType()
	{
		Game.NewScene();
		var db = ARDBAccess2.CreateDB();
		// Binds a bool(int) method on the DB to call by name.
		var exists = new RPCItem(db, typeof(ARDBAccess2).GetMethod("IsExist"));
		Assert.True(exists.action(30001));
		Assert.False(exists.action(12345));
		// Methods of any other signature are refused.
		Assert.Throws<ArgumentException>(() => new RPCItem(db, typeof(ARDBAccess2).GetMethod("GetDBString"))); // not bool(int)
		var ev = new ARPGEventItem(new TestGameRuleCarrier.SpawnItem { classid = 50001, count = 2 });
		// The event reports its payload's type.
		Assert.Equal(typeof(TestGameRuleCarrier.SpawnItem), ev.Type);
	}
}
