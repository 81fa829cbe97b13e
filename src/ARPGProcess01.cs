/*
 * Restart reads the game rule the lobby saved in PlayerPrefs for the current StageClassID, applies
 * the ground's render setting, hands the character manager this class's grid, route, quake and
 * sound methods as callbacks, and places the party. Each Update then spawns the rule's waves for
 * the time passed, advances the characters, removes fallen non-party characters and checks for the
 * end, while FixedUpdate moves characters and LateUpdate places the camera. FinishGame writes
 * party HP back to ARPGNetwork, sends the result, tears the stage down and deactivates this
 * object. Update, FixedUpdate and LateUpdate do nothing while m_CharacterManager is null, that is
 * before Restart and after FinishGame.
 */
using UnityEngine;
using System.Collections.Generic;

// @ A stage's battle : the lobby activates it and calls Restart(), it ends by the rule or by the menu (FinishGame)
public class ARPGProcess01 : MonoBehaviour {
	/// <summary>
	/// Created afresh on each Restart.
	/// </summary>
	private ARDBAccess2 DB;
	private ARPGCharacterManager m_CharacterManager;
	private ARPGBackupGameData m_BackupGameData = new ARPGBackupGameData();
	private TestGameRuleCarrier m_GameRule;
	private TestStageInfo m_StageInfo;
	private ARPGRenderSetting m_RenderSetting;
	private List<TestPathwayCarrier> m_ListPathway = new List<TestPathwayCarrier>();
	private List<Character01> m_ListParty = new List<Character01>();
	private Camera m_Camera;
	/// <summary>
	/// Time of Restart; every wave's TimeToFinish is measured from it.
	/// </summary>
	private float m_TimeStarted;
	/// <summary>
	/// End of the time window last passed to GetSpawn, so consecutive frames ask for adjoining
	/// windows.
	/// </summary>
	private float m_TimeLatest;
	/// <summary>
	/// Camera shake height, raised by AddQuake and lowered by one unit per second in LateUpdate.
	/// </summary>
	private float m_Quake;

	/// <summary>
	/// Needs PACKET_GAMERULE and StageClassID in PlayerPrefs and a lobby reachable through
	/// SceneLobby03.Get().
	/// </summary>
	public void Restart() {
		ARPGTimeScaleManager.Restart();
		DB = ARDBAccess2.CreateDB();
		m_BackupGameData.CreateNewImport();
		m_Camera = SceneLobby03.Get().m_CameraObject.GetComponent<Camera>();

		// @ game rule of the stage the lobby saved
		var rules = MiniJSON.Json.Deserialize(PlayerPrefs.GetString("PACKET_GAMERULE")) as Dictionary<string, object>;
		// The rule map is keyed by the stage id as a decimal string, e.g. StageClassID 111060
		// reads rules["111060"].
		var rule = TestGameRuleCarrier.Deserialize((Dictionary<string, object>)rules["" + PlayerPrefs.GetInt("StageClassID")]);
		m_GameRule = rule.GetComponent<TestGameRuleCarrier>();
		m_ListPathway.Clear();
		// A spawn's pathway number indexes this list, so its order is the order of the rule's
		// children.
		m_ListPathway.AddRange(rule.GetComponentsInChildren<TestPathwayCarrier>());

		// @ ground and render setting
		m_StageInfo = ARPGObjectManager.GetManager().GetBGObject(m_GameRule.IntegratedStageName).GetComponentInChildren<TestStageInfo>();
		// A rule with its own render setting overrides the one on the ground.
		m_RenderSetting = m_GameRule.UseCustomRenderSetting ? m_GameRule.m_RenderSetting : m_StageInfo.m_RenderSetting;
		m_RenderSetting.ApplyEnvironmentToUnity();
		m_RenderSetting.ApplyCameraOption(m_Camera);

		// The manager calls back into this class through these delegates, so each must be set
		// before the first Update.
		m_CharacterManager = new ARPGCharacterManager(DB, this, m_Camera);
		m_CharacterManager.ResetFactionTable(m_GameRule.FactionTable);
		m_CharacterManager.IsOpenPlace = m_StageInfo.IsOpenPlace;
		m_CharacterManager.GetGridIndexX = m_StageInfo.GetGridIndexX;
		m_CharacterManager.GetGridIndexY = m_StageInfo.GetGridIndexY;
		m_CharacterManager.IsOpenRoute = IsOpenRoute;
		m_CharacterManager.GetPathNextGate = GetPathNextGate;
		m_CharacterManager.IsEqualGrid = IsEqualGrid;
		m_CharacterManager.AddQuake = AddQuake;
		m_CharacterManager.PlaySoundClip = PlaySoundClip;
		m_CharacterManager.PlaySoundClipRandom = PlaySoundClipRandom;

		// @ party in group 1 at the end of the first pathway : heroes, and summons following the first hero
		m_ListParty.Clear();
		// With no pathway the party starts at the origin.
		Vector3 home = (m_ListPathway.Count > 0) ? m_ListPathway[0].GetLastPosition() : Vector3.zero;
		// Avatar slots 1 and 2; a missing avatar is skipped. The x offset 2*num-3 puts hero 1 at
		// -1 and hero 2 at +1 beside home.
		for (int num = 1; num <= 2; num++) {
			var avatar = ARPGAvatarInfo.Create(num, DB);
			if (null == avatar) continue;
			CreatePartyMember(avatar.ClassID, home + new Vector3(2 * num - 3, 0, 0));
			// Only the first avatar's summons are created, two units behind home at x offsets -1,
			// +1, +3 by slot; they follow m_ListParty[0], which is that first hero.
			for (int it = 0; num == 1 && it < avatar.SummonClassID.Length; it++) {
				if (avatar.SummonClassID[it] <= 0) continue;
				CreatePartyMember(avatar.SummonClassID[it], home + new Vector3(2 * it - 1, 0, -2)).SetBattleFormationOrder(m_ListParty[0], it);
			}
		}
		m_TimeStarted = m_TimeLatest = Time.time;
	}

	/// <summary>
	/// Party members join group 1 facing rotation 0; their level and experience come from
	/// ARPGNetwork when it holds the class.
	/// </summary>
	Character01 CreatePartyMember(int classid, Vector3 pos) {
		var ch = m_CharacterManager.Create(classid, 1, pos.x, pos.z, 0);
		var data = ARPGNetwork.GetCharacter(classid);
		if (null != data) {
			// full is true, so HP starts at the recomputed maximum rather than at the saved
			// hitpoint.
			ch.SetCharacterLevel(data.level, data.experience, true);
		}
		m_ListParty.Add(ch);
		return ch;
	}

	void Update() {
		if (null == m_CharacterManager) return;
		// Pauses the game clock and opens the status UI; ResumeGame undoes both.
		if (Input.GetKeyUp(KeyCode.Escape)) {
			ARPGTimeScaleManager.SetTimePause(true);
			SceneLobby03.Get().ChangeUIScene("status_UI");
		}

		// @ the rule's spawns for the time passed walk their pathway from its start
		foreach (var spawn in m_GameRule.GetSpawn(m_TimeLatest, Time.time)) {
			var pathway = m_ListPathway[spawn.pathway];
			for (int it = 0; it < spawn.count; it++) {
				var ch = m_CharacterManager.Create(spawn.classid, spawn.groupid, pathway.m_ListPath[0].x, pathway.m_ListPath[0].z, 0);
				if (null != ch) ch.SetPathway(pathway);
			}
		}
		m_TimeLatest = Time.time;
		m_CharacterManager.Update();

		// @ the fallen leave a moment after their death
		foreach (var ch in m_CharacterManager.CharacterList.ToArray()) {
			// Party members stay even when dead, so the end check and FinishGame still find them;
			// others leave 1.5 s after TimeDead.
			if (ch.IsDead() && ! m_ListParty.Contains(ch) && ch.TimeDead + 1.5f < Time.time) {
				m_CharacterManager.Remove(ch.ID);
			}
		}

		// @ the end : every hero is down, or the waves are over with no enemy left
		bool wavesOver = System.Array.TrueForAll(m_GameRule.m_ListSpawn, s => Time.time - m_TimeStarted > s.TimeToFinish);
		// Loss is checked first and counts only heroes: with a dead hero and a living summon the
		// battle is lost; an empty party also loses.
		if (m_ListParty.TrueForAll(ch => ch.Type != Character01.CHARTYPE.hero || ch.IsDead())) {
			FinishGame(false);
		} else if (wavesOver && m_CharacterManager.GetEnemyCount(m_ListParty[0]) <= 0) {
			FinishGame(true);
		}
	}

	void FixedUpdate() {
		if (null != m_CharacterManager) m_CharacterManager.FixedUpdate();
	}

	// @ the camera looks at the first hero by the render setting, shaken by quakes
	void LateUpdate() {
		// Runs after the characters have moved this frame.
		if (null == m_CharacterManager || m_ListParty.Count <= 0) return;
		Vector3 center = m_ListParty[0].GetPosition() + m_RenderSetting.m_CameraLookAtHeight * Vector3.up;
		Quaternion view = Quaternion.Euler(m_RenderSetting.m_CameraLookAtPitch, m_RenderSetting.m_CameraLookAtYaw, 0);
		// For pitch 30, yaw 0 and distance 10 the camera sits 5 above and 8.66 behind the look-at
		// point along z, plus a random lift up to m_Quake.
		m_Camera.transform.position = center + view * (m_RenderSetting.m_CameraLookAtDistance * Vector3.back) + m_Quake * Random.value * Vector3.up;
		m_Camera.transform.LookAt(center);
		m_Quake = Mathf.Max(0, m_Quake - Time.deltaTime);
	}

	// @ menu's quit is a loss
	public void FinishGame() {
		FinishGame(false);
	}

	/// <summary>
	/// Party HP is copied back before Clear removes the characters; the time scale is restarted to
	/// undo any pause, and a win shows result_win_UI, a loss splash2.
	/// </summary>
	public void FinishGame(bool win) {
		foreach (var ch in m_ListParty) {
			var data = ARPGNetwork.GetCharacter(ch.ClassID);
			// The cast truncates: 12.7 HP is saved as 12.
			if (null != data) data.hitpoint = (int)ch.StatusHP;
		}
		ARPGNetwork.SendPacket_DefeatStage(win);
		m_CharacterManager.Clear();
		m_CharacterManager = null;
		m_ListParty.Clear();
		Destroy(m_GameRule.gameObject);
		ARPGObjectManager.GetManager().UnloadBGObject();
		ARPGTimeScaleManager.Restart();
		gameObject.SetActive(false);
		SceneLobby03.Get().ResetUIScene(win ? "result_win_UI" : "splash2");
	}

	public void ResumeGame() {
		ARPGTimeScaleManager.SetTimePause(false);
		SceneLobby03.Get().CloseUIScene();
	}

	void AddQuake(float amount) {
		// Keeps the larger shake rather than the sum: 0.3 then 0.5 gives 0.5, then 0.2 leaves 0.5.
		m_Quake = Mathf.Max(m_Quake, amount);
	}

	void PlaySoundClip(string name, float volume) {
		ARSound.Play(m_Camera.GetComponent<AudioSource>(), name, volume);
	}

	void PlaySoundClipRandom(string[] names, float volume) {
		if (null == names || names.Length <= 0) return;
		// Random.value may be 1, so the 0.99999 factor keeps the index below Length: for three
		// names, 1 gives 2.99997 and index 2.
		PlaySoundClip(names[(int)(Random.value * names.Length * 0.99999f)], volume);
	}

	// @ every grid cell the segment passes through, both cells beside a corner it crosses
	bool IsOpenRoute(Vector3 from, Vector3 to) {
		int x = m_StageInfo.GetGridIndexX(from.x), z = m_StageInfo.GetGridIndexY(from.z);
		int endX = m_StageInfo.GetGridIndexX(to.x), endZ = m_StageInfo.GetGridIndexY(to.z);
		int stepX = (endX < x) ? -1 : 1, stepZ = (endZ < z) ? -1 : 1;
		// @ progress along the segment (0..1) where it crosses the next column and row border
		float crossX = (x + (stepX + 1) / 2 - from.x) / (to.x - from.x), crossZ = (z + (stepZ + 1) / 2 - from.z) / (to.z - from.z);
		while (IsOpenCell(x, z)) {
			if (x == endX && z == endZ) return true;
			// 2 lies beyond the 0..1 range, so an axis already at its end cell is never the next
			// to step.
			float delta = ((x == endX) ? 2 : crossX) - ((z == endZ) ? 2 : crossZ);
			// On an exact corner both side cells must be open; both steps then happen, moving
			// diagonally.
			if (Mathf.Abs(delta) < 0.0001f && ! (IsOpenCell(x + stepX, z) && IsOpenCell(x, z + stepZ))) return false;
			if (delta < 0.0001f) { x += stepX; crossX += stepX / (to.x - from.x); }
			if (delta > -0.0001f) { z += stepZ; crossZ += stepZ / (to.z - from.z); }
		}
		return false;
	}

	bool IsOpenCell(int x, int z) {
		return m_StageInfo.IsOpenPlace(new Vector3(x + 0.5f, 0, z + 0.5f));
	}

	bool IsEqualGrid(Vector3 a, Vector3 b) {
		return m_StageInfo.GetGridIndexX(a.x) == m_StageInfo.GetGridIndexX(b.x) && m_StageInfo.GetGridIndexY(a.z) == m_StageInfo.GetGridIndexY(b.z);
	}

	int GetGridCell(Vector3 pos) {
		int x = m_StageInfo.GetGridIndexX(pos.x), z = m_StageInfo.GetGridIndexY(pos.z);
		// Row-major index, -1 outside the grid: with GridSizeX 10, x 3 and z 2 give 23.
		return (x < 0 || z < 0 || x >= m_StageInfo.GridSizeX || z >= m_StageInfo.GridSizeZ) ? -1 : z * m_StageInfo.GridSizeX + x;
	}

	Vector3 GetGridCenter(int cell) {
		// Inverse of GetGridCell: cell 23 with GridSizeX 10 gives (3.5, 0, 2.5).
		return new Vector3(cell % m_StageInfo.GridSizeX + 0.5f, 0, cell / m_StageInfo.GridSizeX + 0.5f);
	}

	// @ around blocks : the farthest cell seen straight from here on the shortest open way to the target
	Vector3 GetPathNextGate(Vector3 from, Vector3 to) {
		int width = m_StageInfo.GridSizeX;
		int start = GetGridCell(from), goal = GetGridCell(to);
		if (start < 0 || goal < 0) return to;
		var next = new int[width * m_StageInfo.GridSizeZ];
		for (int it = 0; it < next.Length; it++) next[it] = -1;
		var queue = new Queue<int>();
		queue.Enqueue(goal);
		next[goal] = goal;
		while (queue.Count > 0 && next[start] < 0) {
			int cell = queue.Dequeue();
			int x = cell % width;
			// Left and right are dropped at row edges so they don't wrap; up and down out of range
			// are rejected by the bounds check.
			int[] neighbours = { x > 0 ? cell - 1 : -1, x < width - 1 ? cell + 1 : -1, cell - width, cell + width };
			foreach (int n in neighbours) {
				if (n < 0 || n >= next.Length || next[n] >= 0 || (n != start && ! m_StageInfo.IsOpenPlace(GetGridCenter(n)))) continue;
				next[n] = cell;
				queue.Enqueue(n);
			}
		}
		if (next[start] < 0) return to;
		Vector3 gate = GetGridCenter(next[start]);
		// Follows the chain toward the goal while the next cell's centre is in straight open view
		// of from; the first step is kept even when not in view.
		for (int cell = next[start]; cell != goal && IsOpenRoute(from, GetGridCenter(next[cell])); cell = next[cell]) {
			gate = GetGridCenter(next[cell]);
		}
		return gate;
	}
}
