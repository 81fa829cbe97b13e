/*
 * Holds game-side records. ARPGAvatarInfo reads a hero slot's class, skills and summons from
 * PlayerPrefs, overrides the skills with the network character's skill list when one exists, and
 * looks up icon paths in the database. ARPGCoolDownStatus maps skill ids to start and duration
 * records. ARPGBackupGameData snapshots money, plus the experience and level of characters taken
 * from the loaded avatars.
 */
using UnityEngine;
using System.Collections.Generic;

public class ARPGAvatarInfo
{
    public int ClassID;

    public int[] SkillClassID = new int[2];
    public int[] SummonClassID = new int[2];
    public int[] SummonExistCount = new int[2];

    public string IconPath;
    public string[] SkillIconPath = new string[2];
    public string[] SummonIconPath = new string[2];

    public ARPGAvatarInfo(int num, ARDBAccess2 DB)
    {
        ClassID = PlayerPrefs.HasKey("Hero" + num + "ClassID") ? PlayerPrefs.GetInt("Hero" + num + "ClassID") : 0;
        // Class ids below 10000 leave the rest at defaults: zero ids and null icon paths.
        if (ClassID < 10000) return;
        int[] SkillList = ARPGNetwork.GetCharacterSkill(ClassID);
        SkillClassID[0] = PlayerPrefs.HasKey("Hero" + num + "Skill1") ? PlayerPrefs.GetInt("Hero" + num + "Skill1") : 0;
        // A non-null network skill list replaces the stored value. With the list [501], Skill1
        // becomes 501 and Skill2 becomes 0, whatever the prefs hold.
        if(SkillList != null) SkillClassID[0] = SkillList.Length > 0 ? SkillList[0] : 0;
        SkillClassID[1] = PlayerPrefs.HasKey("Hero" + num + "Skill2") ? PlayerPrefs.GetInt("Hero" + num + "Skill2") : 0;
        if (SkillList != null) SkillClassID[1] = SkillList.Length > 1 ? SkillList[1] : 0;
        // Summon keys carry no slot number, so every hero slot reads the same two summons.
        SummonClassID[0] = PlayerPrefs.HasKey("Summon1ClassID") ? PlayerPrefs.GetInt("Summon1ClassID") : 0;
        SummonClassID[1] = PlayerPrefs.HasKey("Summon2ClassID") ? PlayerPrefs.GetInt("Summon2ClassID") : 0;

        Debug.Log("SelectedHero" + num + " - [" + ClassID + "], SkillClassID[0] : " + SkillClassID[0] + ", SkillClassID[1] : " + SkillClassID[1]
                                                        + ", SummonClassID[0] : " + SummonClassID[0] + ", SummonClassID[1] : " + SummonClassID[1]);

        IconPath = DB.GetDBString(ClassID, "icon_id");
        SkillIconPath[0] = DB.GetDBString(SkillClassID[0], "game_icon_id");
        SkillIconPath[1] = DB.GetDBString(SkillClassID[1], "game_icon_id");
        SummonIconPath[0] = DB.GetDBString(SummonClassID[0], "icon_id");
        SummonIconPath[1] = DB.GetDBString(SummonClassID[1], "icon_id");
    }

    public static ARPGAvatarInfo Create(int num, ARDBAccess2 DB)
    {
        int ClassID = PlayerPrefs.HasKey("Hero" + num + "ClassID") ? PlayerPrefs.GetInt("Hero" + num + "ClassID") : 0;
        // Returns null for empty slots, using the same 10000 threshold as the constructor.
        if (ClassID < 10000) return null;

        return new ARPGAvatarInfo(num, DB);
    }
}

public class ARPGCoolDownItem
{
    public float start;
    public float duration;

    public ARPGCoolDownItem()
    {
    }

    public static ARPGCoolDownItem Create(float _start, float _duration)
    { return new ARPGCoolDownItem() { start = _start, duration = _duration }; }

    /// <summary>
    /// Strict comparison: at exactly start + duration the item is not yet finished.
    /// </summary>
    public bool IsFinished(float time)
    { return start + duration < time; }

    public float finish { get { return start + duration; } }

    /// <summary>
    /// With start 10 and duration 4, at Time.time 11 the ratio is 0.25.
    /// </summary>
    public float ratio { get { return Mathf.Clamp01((Time.time - start) / duration); } }
}

public class ARPGCoolDownStatus
{
	Dictionary< int, ARPGCoolDownItem > _SkillCooldown = new Dictionary<int, ARPGCoolDownItem>();
	public ARPGCoolDownStatus()
	{
		
	}

    /// <summary>
    /// True when the skill has no record or its finish time has strictly passed.
    /// </summary>
    public bool CheckCoolDown(int skillid)
    {
		bool ret = true;
		if (_SkillCooldown.ContainsKey(skillid)) 
		{
			ret = _SkillCooldown[skillid].finish < Time.time ;		
		}
		return ret;
    }

    public void SetCoolDown(int skillid, float timeStart, float duration)
    {
		if (_SkillCooldown.ContainsKey(skillid)) 
		{
			_SkillCooldown[skillid] = ARPGCoolDownItem.Create(timeStart, duration);
		} else {
			_SkillCooldown.Add(skillid, ARPGCoolDownItem.Create(timeStart, duration));
		}
    }

    public ARPGCoolDownItem GetCoolDown(int skillid)
    {
        if (_SkillCooldown.ContainsKey(skillid))
        { return _SkillCooldown[skillid]; }
        return null;
    }
}

public class ARPGBackupGameData
{
    public int gold;
    public int silver;

    public Dictionary<int, int> hashClassExp = new Dictionary<int, int>();
    public Dictionary<int, int> hashClassLevel = new Dictionary<int, int>();

    public List<int> listRewardItem = new List<int>();
    
    /// <summary>
    /// Replaces any earlier snapshot for the id. Nothing is stored when the network has no such
    /// character.
    /// </summary>
    public void PushCharacterData(int char_classid)
    {
		if (ARPGNetwork.GetCharacter(char_classid) != null) {
			if (hashClassExp.ContainsKey(char_classid)) {
				hashClassExp.Remove(char_classid);
				hashClassLevel.Remove(char_classid);
			}
			hashClassExp.Add(char_classid, ARPGNetwork.GetCharacter(char_classid).experience);
			hashClassLevel.Add(char_classid, ARPGNetwork.GetCharacter(char_classid).level);
		}
    }

    public int GetCharacterExp(int char_classid)
    {
        if (hashClassExp.ContainsKey(char_classid)) return hashClassExp[char_classid];
        // -1 marks a character that was never pushed.
        return -1;
    }

    public int GetCharacterLevel(int char_classid)
    {
        if (hashClassLevel.ContainsKey(char_classid)) return hashClassLevel[char_classid];
        return -1;
    }

    public void CreateNewImport()
    {
        silver = ARPGNetwork.MoneySilver;
        gold = ARPGNetwork.MoneyGold;
        listRewardItem.Clear();

        ARDBAccess2 DB = ARDBAccess2.CreateDB();

        List<ARPGAvatarInfo> AvatarInfo = new List<ARPGAvatarInfo>();
        // Scans slots 0 to 4 and keeps non-empty ones in order. The first two avatars' classes and
        // the first avatar's two summons are then pushed, with 0 used when fewer avatars exist.
        for (int i = 0; i < 5; i++)
        {            
            ARPGAvatarInfo _info = ARPGAvatarInfo.Create(i, DB);
            if (_info != null) AvatarInfo.Add(_info);
        }

        int _classid = AvatarInfo.Count > 0 ? AvatarInfo[0].ClassID : 0;
        PushCharacterData(_classid);

        _classid = AvatarInfo.Count > 1 ? AvatarInfo[1].ClassID : 0;
        PushCharacterData(_classid);

        _classid = AvatarInfo.Count > 0 ? AvatarInfo[0].SummonClassID[0] : 0;
        PushCharacterData(_classid);

        _classid = AvatarInfo.Count > 0 ? AvatarInfo[0].SummonClassID[1] : 0;
        PushCharacterData(_classid);
	}
}
