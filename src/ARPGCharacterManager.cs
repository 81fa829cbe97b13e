/*
 * Keeps every live Character01 in one list, with two side lists for characters that can be coaxed
 * and for drop items, and answers proximity and faction queries by scanning that list with
 * distances on the XZ plane. Skills become SkillProjectile01 impacts held in a buffer. Each Update
 * recomputes per-character status bonuses from aura and condition impacts, applies damage, heal
 * and summon impacts to every character, retires finished impacts, then runs each character's own
 * update. FixedUpdate runs character physics and then pushes overlapping pairs apart. The owner
 * must assign the delegate fields (IsOpenRoute, IsOpenPlace, AddQuake and the rest) before any
 * query or update that calls them, because they are invoked without a null check.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// キャラクター全般を管理するマネージャ
/// </summary>
public class ARPGCharacterManager
{
    /// <summary>
    /// キャラクターの状態特殊効果情報
    /// </summary>
    public class StatusEffect
    {
        /// <summary>
        /// The four bonuses are sums over every matching impact in ProcessEffect. ProcessDamage
        /// adds attackPowerBonus to the random 0.8–1.2 damage factor and scales defence by (1 +
        /// defencePowerBonus), so 0.25 means roughly +25%.
        /// </summary>
        public float    attackPowerBonus   = 0; // 攻撃補正
        public float    defencePowerBonus  = 0; // 防御補正
        public float    attackSpeedBonus   = 0; // 攻撃速度補正
        public float    moveSpeedBonus     = 0; // 移動速度補正
        public bool     invincible         = false; // 無敵状態か
        /// <summary>
        /// Skill IDs already counted for this character, so several impacts of one skill contribute
        /// only once.
        /// </summary>
        public List<int> effectSkillList = new List<int>(); // 特殊効果を及ぼしているスキルリスト

        /// <summary>
        /// One shared instance that GetCharacterStatusEffect returns for any ID without a buffered
        /// entry. A change made to it through one caller shows up for every such character.
        /// </summary>
        public static StatusEffect zero = new StatusEffect();
    }

    /// <summary>
    /// キャラクターDBへのアクセサ
    /// </summary>
    ARDBAccess2 DB;

    /// <summary>
    /// キャラクターリスト
    /// </summary>
    List<Character01> m_CharacterList = new List<Character01>();
    /// <summary>
    /// Returns the live list itself, so callers see additions and removals immediately.
    /// </summary>
    public List<Character01> CharacterList { get { return m_CharacterList; } }


    /// <summary>
    /// コアックス可能なキャラクターリスト
    /// </summary>
    List<Character01> m_CharacterCanBeCoaxed = new List<Character01>();

    /// <summary>
    /// ドロップアイテムリスト
    /// </summary>
    List<Character01> m_CharacterDropItem = new List<Character01>();

    public ARPGProcess01 m_Process;

    /// <summary>
    /// 勢力表
    /// </summary>
    TestGameRuleCarrier.Faction[] m_FactionTable = new TestGameRuleCarrier.Faction[TestGameRuleCarrier.FactionGroupCount * TestGameRuleCarrier.FactionGroupCount];

    /// <summary>
    /// 弾キャラクター表（飛んでいる弾キャラクター情報を格納している）
    /// </summary>
    List<SkillProjectile01> m_ImpactBuffer = new List<SkillProjectile01>();

    /// <summary>
    /// 状態特殊効果を格納しておくバッファ
    /// </summary>
    Dictionary<int, StatusEffect> m_StatusEffectBuffer = new Dictionary<int, StatusEffect>();

    /// <summary>
    /// Pathing and grid callbacks supplied by the owner. IsOpenRoute is called by the
    /// nearest-target searches when bCheckOpened is set and by ProcessDamage. IsOpenPlace is called
    /// by DoSummonSkill, and AddQuake is called on smash hits.
    /// </summary>
    public Func<Vector3, bool> IsOpenPlace;
    public Func<Vector3, Vector3, bool> IsOpenRoute;
    public Func<Vector3, Vector3, Vector3> GetPathNextGate;
    public Func<float, int> GetGridIndexX;
    public Func<float, int> GetGridIndexY;
    public Func<Vector3, Vector3, bool> IsEqualGrid;
    public Action<float> AddQuake;

    public Action<string, float> PlaySoundClip;
    public Action<string[], float> PlaySoundClipRandom;

    /// <summary>
    /// Used only to turn floating damage and heal numbers toward the viewer through
    /// -camera.forward.
    /// </summary>
    UnityEngine.Camera m_Camera;


    /// <summary>
    /// Stores only the references. The delegate fields stay unassigned until the owner sets them.
    /// </summary>
    public ARPGCharacterManager(ARDBAccess2 _DB, ARPGProcess01 _process, UnityEngine.Camera _Camera)
    {
        DB = _DB;
        m_Process = _process;
        m_Camera = _Camera;
    }

    /// <summary>
    /// 勢力表をコピーする
    /// </summary>
    /// <param name="table"></param>
    public void ResetFactionTable(TestGameRuleCarrier.Faction[] table)
    {
        // A length mismatch is only logged. Array.Copy copies table.Length entries, so a longer
        // table throws ArgumentException and a shorter one leaves the trailing entries unchanged.
        if (table.Length != m_FactionTable.Length)
        {
            Debug.Log("ARPGCharacterManager.ResetFactionTable : diffrent table length");
        }

        Array.Copy(table, m_FactionTable, table.Length);
    }

    /// <summary>
    /// 勢力表の設定
    /// グループidは１～２ケタのみ。３ケタ以上はサポートしない
    /// </summary>
    /// <param name="a"></param>
    /// <param name="d"></param>
    /// <param name="_type"></param>
    public void SetFaction(int a, int d, TestGameRuleCarrier.Faction _type)
    {
        // The table is a flattened FactionGroupCount×FactionGroupCount grid, with d choosing the
        // row and a the column. With N groups, (a=3, d=2) lands at index 3+2N. An a of N or more
        // spills into the next row, and an index past the end throws.
        m_FactionTable[a + (d * TestGameRuleCarrier.FactionGroupCount)] = _type;
    }

    /// <summary>
    /// 勢力表の取得
    /// </summary>
    /// <param name="a"></param>
    /// <param name="d"></param>
    /// <returns></returns>
    public TestGameRuleCarrier.Faction GetFaction(int a, int d)
    {
        // The lookup is directional: GetFaction(a, d) and GetFaction(d, a) are separate entries
        // and may differ.
        return m_FactionTable[a + (d * TestGameRuleCarrier.FactionGroupCount)];
    }

    /// <summary>
    /// キャラクター情報の取得
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public Character01 GetCharacter(int id)
    {
        // Linear scan that returns the first character with a matching ID, or null when none
        // matches.
        foreach (var ch in m_CharacterList)
        {
            if (ch.ID == id)
            {
                return ch;
            }
        }

        return null;
    }

    /// <summary>
    /// キャラクターを作る
    /// </summary>
    /// <param name="classID"></param>
    /// <param name="groupID"></param>
    /// <param name="baseX"></param>
    /// <param name="baseY"></param>
    /// <param name="baseRotation"></param>
    /// <returns></returns>
    public Character01 Create(int classID, int groupID, float baseX, float baseY, float baseRotation)
    {
        // An unknown class ID logs a warning and creates nothing, so callers must handle a null
        // result.
        if (DB.IsExist(classID) == false)
        {
            Debug.LogWarning("ClassID " + classID + " dosen't exist!!!!!!!!!");
            return null;
        }

        var cha = new Character01(this, classID, groupID, baseX, baseY, baseRotation);

        if (cha != null)
        {
            m_CharacterList.Add(cha);

            // Membership in the side lists is decided once, at creation. Remove and Clear take
            // characters back out of both lists so they stay in step with m_CharacterList.
            if (cha.CoaxResult_ClassID > 0)
            {
                m_CharacterCanBeCoaxed.Add(cha);
            }

            if (cha.Type == Character01.CHARTYPE.dropitem)
            {
                m_CharacterDropItem.Add(cha);
            }
        }

        return cha;
    }

    /// <summary>
    /// キャラクターを削除する
    /// </summary>
    /// <param name="targetID"></param>
    public void Remove(int targetID)
    {
        // An unknown ID is a no-op. Otherwise every impact this character cast is destroyed first,
        // so no projectile outlives its caster in the buffer. The character is then destroyed and
        // dropped from the side lists and the main list.
        var cha = GetCharacter(targetID);
        if (cha != null)
        {
            int i;
            // FindIndex restarts from the front after each RemoveAt, so indices never go stale
            // while entries shift.
            while ((i = m_ImpactBuffer.FindIndex((arg) => { return arg.CasterID == targetID; })) >= 0)
            {
                UnityEngine.Object.Destroy(m_ImpactBuffer[i].gameObject);
                m_ImpactBuffer.RemoveAt(i);
            }

            cha.Destroy();

            if (m_CharacterCanBeCoaxed.Contains(cha))
            {
                m_CharacterCanBeCoaxed.Remove(cha);
            }
            if (m_CharacterDropItem.Contains(cha))
            {
                m_CharacterDropItem.Remove(cha);
            }

            m_CharacterList.Remove(cha);
        }
    }

    /// <summary>
    /// マネージャに格納されているキャラクターを全部消す
    /// </summary>
    /// <param name="exceptionList"></param>
    public void Clear(List<Character01> exceptionList = null)
    {
        // Every impact is destroyed whatever exceptionList holds, including impacts cast by
        // characters that are kept.
        foreach (var imp in m_ImpactBuffer)
        {
            if (imp != null)
            {
                UnityEngine.Object.Destroy(imp.gameObject);
            }
        }

        m_ImpactBuffer.Clear();

        int i;
        // Selects the first non-null character not in exceptionList and repeats until none is
        // left. Excepted characters and null entries stay in the list, and a null exceptionList
        // removes every non-null entry.
        while ((i = m_CharacterList.FindIndex((arg1) => { return arg1 != null && (exceptionList == null || exceptionList.Contains(arg1) == false); })) >= 0)
        {
            var c = m_CharacterList[i];

            if (m_CharacterCanBeCoaxed.Contains(c))
            {
                m_CharacterCanBeCoaxed.Remove(c);
            }
            if (m_CharacterDropItem.Contains(c))
            {
                m_CharacterDropItem.Remove(c);
            }
            c.Destroy();

            m_CharacterList.RemoveAt(i);
        }
    }

    /// <summary>
    /// 指定クラスIDが作られている数を返す
    /// </summary>
    /// <param name="classid"></param>
    /// <returns></returns>
    public int GetCreatedClassCount(int classid)
    {
        // Counts every entry with the class ID, alive or dead, in any group.
        int count = 0;
        foreach (var ch in m_CharacterList)
        {
            if (ch.ClassID == classid)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// 指定クラスIDのインスタンスリストを返す
    /// </summary>
    /// <param name="classid"></param>
    /// <returns></returns>
    public List<Character01> GetCreatedClass(int classid)
    {
        // Builds a new list on each call, so the caller may modify it without touching the
        // manager.
        List<Character01> list = new List<Character01>();

        foreach (var ch in m_CharacterList)
        {
            if (ch.ClassID == classid)
            {
                list.Add(ch);
            }
        }

        return list;
    }

    /// <summary>
    /// 指定グループIDに所属するキャラクターリストを返す
    /// </summary>
    /// <param name="groupid"></param>
    /// <returns></returns>
    public List<Character01> GetCreatedGroup(int groupid)
    {
        // Like GetCreatedClass but matches on group. Dead characters are included.
        List<Character01> list = new List<Character01>();

        foreach (var ch in m_CharacterList)
        {
            if (ch.GroupID == groupid)
            {
                list.Add(ch);
            }
        }

        return list;
    }

    /// <summary>
    /// グループ間関係が味方かどうか
    /// </summary>
    /// <param name="group_attack"></param>
    /// <param name="group_defence"></param>
    /// <returns></returns>
    public bool IsGroupAlly(int group_attack, int group_defence)
    {
        // Two characters in the same non-zero group are allies whatever the table says. Group 0
        // gets no such shortcut, so (0, 0) falls through to table entry 0.
        if (group_attack == group_defence && group_attack != 0) { return true; }
        return GetFaction(group_attack, group_defence) == TestGameRuleCarrier.Faction.ALLY;
    }

    /// <summary>
    /// グループ間関係が敵かどうか
    /// </summary>
    /// <param name="group_attack"></param>
    /// <param name="group_defence"></param>
    /// <returns></returns>
    public bool IsGroupEnemy(int group_attack, int group_defence)
    {
        // Uses the table alone, with no same-group shortcut, so a pair counts as enemies only when
        // the table says so.
        return GetFaction(group_attack, group_defence) == TestGameRuleCarrier.Faction.ENEMY;
    }

    /// <summary>
    /// キャラクター間の勢力関係が味方同士か
    /// </summary>
    /// <param name="source"></param>
    /// <param name="target"></param>
    /// <returns></returns>
    public bool IsRelatedAsAlly(Character01 source, Character01 target)
    {
        if (source == null || target == null) return false;
        // An invincible target is neither ally nor enemy, which keeps it out of every ally and
        // enemy search below.
        if (target.IsInvincible()) return false;

        return IsGroupAlly(source.GroupID, target.GroupID);
    }

    /// <summary>
    /// キャラクター間の勢力関係が敵同士か
    /// </summary>
    /// <param name="source"></param>
    /// <param name="target"></param>
    /// <returns></returns>
    public bool IsRelatedAsEnemy(Character01 source, Character01 target)
    {
        if (source == null || target == null) return false;
        if (target.IsInvincible()) return false;

        return IsGroupEnemy(source.GroupID, target.GroupID);
    }

    /// <summary>
    /// 指定座標から最も近い味方キャラを取得する
    /// </summary>
    /// <param name="_gim"></param>
    /// <param name="pos"></param>
    /// <param name="res"></param>
    /// <param name="dist"></param>
    /// <param name="except"></param>
    /// <returns></returns>
    public bool GetNearestAllyFromPoint(Character01 _gim, Vector3 pos, out Character01 res, out float dist, List<int> except = null)
    {
        // Distance is taken from pos, not from _gim, with height ignored and size radius not used.
        // The strict comparison keeps the first character found when two are tied. IDs in except
        // are skipped.
        res = null;
        dist = float.MaxValue;

        foreach (var p in m_CharacterList)
        {
            if (_gim == p || p.IsDead() == true || IsRelatedAsAlly(_gim, p) == false) { continue; }
			if(except != null && except.Contains(p.ID)) { continue; }

            Vector3 v = (pos) - p.GetPosition();
            v.y = 0;
            float len = v.magnitude;

            if (dist > len)
            {
                dist = len;
                res = p;
            }
        }

        return res != null;
    }

    /// <summary>
    /// 指定座標から半径以内にいるキャラクターのなかでもっとも近いキャラを取得する
    /// </summary>
    /// <param name="_gim"></param>
    /// <param name="minDist"></param>
    /// <param name="maxDist"></param>
    /// <param name="res"></param>
    /// <param name="dist"></param>
    /// <returns></returns>
    public bool GetNearestAlly(Character01 _gim, float minDist, float maxDist, out Character01 res, out float dist)
    {
        res = null;
        dist = float.MaxValue;

        foreach (var p in m_CharacterList)
        {
            if (_gim == p || p.IsDead() == true || IsRelatedAsAlly(_gim, p) == false) { continue; }

            Vector3 v = _gim.GetPosition() - p.GetPosition();
            v.y = 0;
            float len = v.magnitude;

            // minDist is tested against the centre distance and maxDist against the edge distance
            // (centre minus target radius). For len 5 and radius 1, maxDist 4.5 accepts (4 ≤ 4.5).
            // The reported dist is the centre distance.
            if (dist > len && len >= minDist && len - p.GetSizeRadius() <= maxDist)
            {
                dist = len;
                res = p;
            }
        }

        return res != null;
    }


    /// <summary>
    /// 指定距離範囲でグループの味方リストを取る
    /// </summary>
    /// <param name="objID"></param>
    /// <param name="nearDist"></param>
    /// <param name="farDist"></param>
    /// <returns></returns>
    public List<Character01> GetAllyList(int objID, float nearDist, float farDist)
    {
        // An unknown objID gives a null _gim. IsRelatedAsAlly then rejects every character and the
        // list comes back empty. The caller itself is not excluded: a character in a non-zero
        // group is its own ally at distance 0, so the heal path in InvokeSkill can target its
        // caster.
        Character01 _gim = GetCharacter(objID);

        List<Character01> list = new List<Character01>();

        foreach (var p in m_CharacterList)
        {
            if (p.IsDead() == true || IsRelatedAsAlly(_gim, p) == false) { continue; }

            Vector3 v = _gim.GetPosition() - p.GetPosition();
            v.y = 0;
            float len = v.magnitude;

            if (farDist >= len - p.GetSizeRadius() && len >= nearDist)
            {
                list.Add(p);
            }
        }

        return list;
    }

    /// <summary>
    /// 指定距離範囲でグループの味方リストを取る
    /// </summary>
    /// <param name="nearDist"></param>
    /// <param name="farDist"></param>
    /// <returns></returns>
    public List<Character01> GetAllyListFromPosition(int objID, float nearDist, float farDist, Vector3 pos)
    {
        Character01 _gim = GetCharacter(objID);

        List<Character01> list = new List<Character01>();

        foreach (var p in m_CharacterList)
        {
            // Unlike GetAllyList, this one excludes _gim itself. Distances are measured from pos,
            // while _gim only supplies the faction.
            if (_gim == p || p.IsDead() == true || p.IsInvincible() == true || IsRelatedAsAlly(_gim, p) == false) { continue; }

            Vector3 v = pos - p.GetPosition();
            v.y = 0;
            float len = v.magnitude;

            // The extra IsGroupAlly check with the arguments swapped requires the alliance to hold
            // in both directions of the faction table.
            if (farDist >= len - p.GetSizeRadius() && len >= nearDist && IsGroupAlly(p.GroupID, _gim.GroupID))
            {
                list.Add(p);
            }
        }

        return list;
    }

    /// <summary>
    /// 敵の数をカウントする
    /// </summary>
    /// <param name="_gim"></param>
    /// <returns></returns>
    public int GetEnemyCount(Character01 _gim)
    {
        int count = 0;

        foreach (var p in m_CharacterList)
        {
            // A dead enemy is still counted for one second after TimeDead. For a death at t=10, it
            // counts at t=10.5 and not at t=11.2. Distance plays no part.
            if (_gim == p || (p.IsDead() == true && p.TimeDead + 1 < Time.time) || IsRelatedAsEnemy(_gim, p) == false) { continue; }

            count++;
        }

        return count;
    }

    /// <summary>
    /// 指定距離にいるキャラクターのなかでもっとも近いキャラを取得する
    /// </summary>
    /// <param name="_gim"></param>
    /// <param name="minDist"></param>
    /// <param name="maxDist"></param>
    /// <param name="bCheckOpened"></param>
    /// <param name="res"></param>
    /// <param name="dist"></param>
    /// <returns></returns>
    public bool GetNearestEnemy(Character01 _gim, float minDist, float maxDist, bool bCheckOpened, out Character01 res, out float dist, Func<Vector3, Vector3, float> GetDistance = null)
    {
        res = null;
        dist = float.MaxValue;

        foreach (var p in m_CharacterList)
        {
            // Dead and invincible characters are skipped. The invincible test repeats the rule
            // inside IsRelatedAsEnemy.
            if (_gim == p || p.IsDead() == true || p.IsInvincible() == true || IsRelatedAsEnemy(_gim, p) == false) { continue; }

            float len;

            // A supplied GetDistance replaces the flat XZ distance, for example with a path
            // length. The same min/max/radius rules then apply to its value.
            if (GetDistance == null)
            {
                Vector3 v = _gim.GetPosition() - p.GetPosition();
                v.y = 0;
                len = v.magnitude;
            }
            else
            {
                len = GetDistance(_gim.GetPosition(), p.GetPosition());
            }

            // The route check runs only for a candidate that would improve the result, and
            // buildings bypass it. A blocked nearer enemy is skipped without lowering dist, so a
            // farther reachable one can still win.
            if (dist > len && len >= minDist && len - p.GetSizeRadius() <= maxDist)
            {
                // 障害物を回避出来るのかチェック
                if (bCheckOpened == true && p.IsBuilding() == false && IsOpenRoute(p.GetPosition(), _gim.GetPosition()) == false)
                {
                    continue;
                }

                dist = len;
                res = p;
            }
        }

        return res != null;
    }

    /// <summary>
    /// 指定距離にいるキャラクターのなかでもっとも近いキャラを取得する
    /// </summary>
    /// <param name="objID"></param>
    /// <param name="minDist"></param>
    /// <param name="maxDist"></param>
    /// <param name="bCheckOpened"></param>
    /// <param name="res"></param>
    /// <param name="dist"></param>
    /// <returns></returns>
    public bool GetNearestEnemy(int objID, float minDist, float maxDist, bool bCheckOpened, out Character01 res, out float dist)
    {
        // An unknown objID yields a null character, so the search finds nothing and returns false.
        return GetNearestEnemy(GetCharacter(objID), minDist, maxDist, bCheckOpened, out res, out dist);
    }


    /// <summary>
    /// 前方にいる敵の中からもっとも近いキャラを取得する
    /// </summary>
    /// <param name="_gim"></param>
    /// <param name="minDist"></param>
    /// <param name="maxDist"></param>
    /// <param name="bCheckOpened"></param>
    /// <param name="res"></param>
    /// <param name="dist"></param>
    /// <returns></returns>
    public bool GetNearestEnemyForward(Character01 _gim, float minDist, float maxDist, bool bCheckOpened, out Character01 res, out float dist)
    {
        res = null;
        dist = float.MaxValue;

        foreach (var p in m_CharacterList)
        {
            if (_gim == p || p.IsDead() == true || p.IsInvincible() == true || IsRelatedAsEnemy(_gim, p) == false) { continue; }

            Vector3 v = _gim.GetPosition() - p.GetPosition();
            v.y = 0;
            float len = v.magnitude;
            // v2 keeps its vertical component while v is flattened, so a height difference lowers
            // the dot product and narrows the cone.
            Vector3 v2 = (p.GetPosition() - _gim.GetPosition()).normalized;

            if (dist > len && len >= minDist && len - p.GetSizeRadius() <= maxDist)
            {
                // A dot product above 0.9 between unit vectors means the target lies within about
                // 25.8 degrees of the facing direction.
                if (Vector3.Dot( v2, _gim.GetDirection().normalized ) > 0.9f)
                {
                    // 障害物を回避出来るのかチェック
                    if (bCheckOpened == true && p.IsBuilding() == false && IsOpenRoute(p.GetPosition(), _gim.GetPosition()) == false)
                    {
                        continue;
                    }

                    dist = len;
                    res = p;
                }
            }
        }

        return res != null;
    }

    /// <summary>
    /// 指定距離にいる敵リストを返す
    /// </summary>
    /// <param name="objID"></param>
    /// <param name="nearDist"></param>
    /// <param name="farDist"></param>
    /// <returns></returns>
    public List<Character01> GetEnemyList(int objID, float nearDist, float farDist)
    {
        Character01 _gim = GetCharacter(objID);

        List<Character01> list = new List<Character01>();

        foreach (var p in m_CharacterList)
        {
            // Same filter as GetNearestEnemy. Every enemy whose edge lies within farDist and whose
            // centre is at least nearDist away is collected, in list order.
            if (_gim == p || p.IsDead() == true || p.IsInvincible() == true || IsRelatedAsEnemy(_gim, p) == false) { continue; }

            Vector3 v = _gim.GetPosition() - p.GetPosition();
            v.y = 0;
            float len = v.magnitude;

            if (farDist >= len - p.GetSizeRadius() && len >= nearDist)
            {
                list.Add(p);
            }
        }

        return list;
    }

    /// <summary>
    /// 指定距離にいる敵リストを返す
    /// </summary>
    /// <param name="objID"></param>
    /// <param name="nearDist"></param>
    /// <param name="farDist"></param>
    /// <returns></returns>
    public List<Character01> GetEnemyListFromPosition(int objID, float nearDist, float farDist, Vector3 pos)
    {
        Character01 _gim = GetCharacter(objID);

        List<Character01> list = new List<Character01>();

        foreach (var p in m_CharacterList)
        {
            // Faction is judged from _gim while distance is measured from pos, so an area around
            // any point can be queried for this character's enemies.
            if (_gim == p || p.IsDead() == true || p.IsInvincible() == true || IsRelatedAsEnemy(_gim, p) == false) { continue; }

            Vector3 v = pos - p.GetPosition();
            v.y = 0;
            float len = v.magnitude;

            if (farDist >= len - p.GetSizeRadius() && len >= nearDist)
            {
                list.Add(p);
            }
        }

        return list;
    }

    /// <summary>
    /// 指定距離にいるキャラクターのなかでもっとも近いキャラを取得する
    /// </summary>
    /// <param name="_pos"></param>
    /// <param name="type"></param>
    /// <param name="minDist"></param>
    /// <param name="maxDist"></param>
    /// <param name="bCheckOpened"></param>
    /// <param name="res"></param>
    /// <param name="dist"></param>
    /// <returns></returns>
    public bool GetNearestCharacter(Vector3 _pos, Character01.CHARTYPE type, float minDist, float maxDist, bool bCheckOpened, out Character01 res, out float dist)
    {
        res = null;
        dist = float.MaxValue;

        foreach (var p in m_CharacterList)
        {
            // CHARTYPE.none acts as a wildcard that matches every type. No dead, invincible or
            // faction filter is applied.
            if (type != Character01.CHARTYPE.none && type != p.Type) { continue; }

            Vector3 v = _pos - p.GetPosition();
            v.y = 0;
            float len = v.magnitude;

            if (dist > len && len >= minDist && len - p.GetSizeRadius() <= maxDist)
            {
                // 障害物を回避出来るのかチェック
                if (bCheckOpened == true && p.IsBuilding() == false && IsOpenRoute(p.GetPosition(), _pos) == false)
                {
                    continue;
                }

                dist = len;
                res = p;
            }
        }

        return res != null;
    }

    /// <summary>
    /// Overload that filters by class ID membership. classid_list must not be null, since Contains
    /// is called on it for every character.
    /// </summary>
    public bool GetNearestCharacter(Vector3 _pos, List<int> classid_list, float minDist, float maxDist, bool bCheckOpened, out Character01 res, out float dist)
    {
        res = null;
        dist = float.MaxValue;

        foreach (var p in m_CharacterList)
        {
            if (classid_list.Contains(p.ClassID) == false) { continue; }

            Vector3 v = _pos - p.GetPosition();
            v.y = 0;
            float len = v.magnitude;

            if (dist > len && len >= minDist && len - p.GetSizeRadius() <= maxDist)
            {
                // 障害物を回避出来るのかチェック
                if (bCheckOpened == true && p.IsBuilding() == false && IsOpenRoute(p.GetPosition(), _pos) == false)
                {
                    continue;
                }

                dist = len;
                res = p;
            }
        }

        return res != null;
    }

    /// <summary>
    /// 指定座標から最も近いボスを取得する
    /// </summary>
    /// <param name="_pos"></param>
    /// <param name="minDist"></param>
    /// <param name="maxDist"></param>
    /// <param name="bCheckOpened"></param>
    /// <param name="res"></param>
    /// <param name="dist"></param>
    /// <returns></returns>
    public bool GetNearestBossCharacter(Vector3 _pos, float minDist, float maxDist, bool bCheckOpened, out Character01 res, out float dist)
    {
        res = null;
        dist = float.MaxValue;

        foreach (var p in m_CharacterList)
        {
            // Only the boss type passes. Dead bosses are not filtered out.
            if (p.Type != Character01.CHARTYPE.boss) { continue; }

            Vector3 v = _pos - p.GetPosition();
            v.y = 0;
            float len = v.magnitude;

            if (dist > len && len >= minDist && len - p.GetSizeRadius() <= maxDist)
            {
                // 障害物を回避出来るのかチェック
                if (bCheckOpened == true && p.IsBuilding() == false && IsOpenRoute(p.GetPosition(), _pos) == false)
                {
                    continue;
                }

                dist = len;
                res = p;
            }
        }

        return res != null;
    }








    /// <summary>
    /// キャラクターのスキルを発動させる
    /// </summary>
    /// <param name="Character"></param>
    /// <param name="skillid"></param>
    public static void InvokeSkill(ARDBAccess2 DB, Character01 Character, int skillid)
    {
        // Launches the skill from the character's current position.
        if (Character == null) { return; }

        InvokeSkill(DB, Character, skillid, Character.GetPosition());
    }

    /// <summary>
    /// キャラクターのスキルを発動させる
    /// </summary>
    /// <param name="Character"></param>
    /// <param name="skillid"></param>
    /// <param name="newPos"></param>
    public static void InvokeSkill(ARDBAccess2 DB, Character01 Character, int skillid, Vector3 newPos)
    {
        if (Character == null) { return; }

        // Every launch parameter is read from the DB row keyed by the skill ID.
        var projectile_object_name = DB.GetDBString(skillid, "projectileobject");
        var projectile_move = DB.GetDBEnum<SkillProjectile01.ProjectileMove>(skillid, "projectile_move");
        var startup_loc = DB.GetDBNumber(skillid, "startuplocation");
        // Melee skills start at least half the caster's radius out. Radius 2 with a DB value of
        // 0.3 is raised to 1.0.
        if (projectile_move == SkillProjectile01.ProjectileMove.melee && startup_loc < Character.GetSizeRadius() * 1.0f / 2.0f)
        {
            startup_loc = Character.GetSizeRadius() * 1.0f / 2.0f;
        }
        float startup_loc_rand   = DB.GetDBNumber(skillid, "startuplocation_random") * (UnityEngine.Random.value * 2 - 1);
        var startup_rot = DB.GetDBNumber(skillid, "startuprotation");
        float startup_rot_rand   = DB.GetDBNumber(skillid, "startuprotation_random") * (UnityEngine.Random.value * 2 - 1);
        // Any non-zero value puts the projectile at height 0.1 instead of the computed height.
        var locate_on_ground = DB.GetDBNumber(skillid, "locateonground") != 0;
        var skilltype = DB.GetDBEnum<SkillProjectile01.TYPE>(skillid, "skilltype");

        // Summon skills stop here, with no impact and no sound, when the summoned class already
        // has summon_maxcount instances. The count covers all groups and includes dead ones.
        // DoSummonSkill checks the limit again for each unit it creates.
        if (skilltype == SkillProjectile01.TYPE.summon)
        {
            int summon_id = DB.GetDBInteger(skillid, "summon_id");
            int summon_maxcount = (int)DB.GetDBNumber(skillid, "summon_maxcount");
            List<Character01> cl = Character.Manager.GetCreatedClass(summon_id);
            if (cl.Count >= summon_maxcount)
            {
                return;
            }
        }

        // Exclusive skills first remove every buffered impact with this skill ID, whoever cast it.
        if (DB.GetDBNumber(skillid, "invoke_exclusive") != 0)
        {
            Character.Manager.RemoveImpactByClassID(skillid);
        }

        List<int> targetIdList = new List<int>();

        // Heal targets are allies whose edge is within atkrange, sorted by ascending HP ratio so
        // the most hurt come first. With maxhitcount 2 and ratios 0.9, 0.3 and 0.6, the targets
        // are 0.3 and 0.6. The count is checked after each Add, so a maxhitcount of 0 still picks
        // one target.
        if (skilltype == SkillProjectile01.TYPE.heal)
        {
            float atkrange = DB.GetDBNumber(skillid, "atkrange");
            int maxhitcount = (int)DB.GetDBNumber(skillid, "maxhitcount");

            List<Character01> charaList = Character.Manager.GetAllyList(Character.ID, 0, atkrange);
            charaList.Sort((a, b) => { return a.StatusHPRatio.CompareTo(b.StatusHPRatio); });
            for (int i = 0; i < charaList.Count; i++)
            {
                if (charaList[i].IsBuilding() || charaList[i].IsDead())
                {
                    continue;
                }
                targetIdList.Add(charaList[i].ID);
                if (targetIdList.Count >= maxhitcount) { break; }
            }
        }

        // Forward direction is the caster's yaw plus the fixed and random angle offsets. Unity yaw
        // 90 turns (0,0,1) into (1,0,0).
        Vector3 vec = Quaternion.Euler(0, Character.GetRotation() + startup_rot + startup_rot_rand, 0) * Vector3.forward;
        // Start point is newPos raised to the caster's centre height, then moved along vec. With
        // yaw 90 and a start distance of 1.5, that is 1.5 units along +X.
        Vector3 pos = newPos + new Vector3(0, Character.GetCenterPosition().y, 0) + (startup_loc + startup_loc_rand) * vec;
        GameObject obj;
        var samplepos = new Vector3(pos.x, locate_on_ground ? 0.1f : pos.y, pos.z);
        // The spawned object's yaw uses only the caster's rotation. The startuprotation offsets
        // change where it appears, not which way it faces.
        var samplerot = Quaternion.Euler(0, Character.GetRotation(), 0);

        // With no model name, a bare GameObject carries the projectile. Otherwise the named model
        // is cloned and the caster's yaw is combined with the model's own rotation.
        if (projectile_object_name == null || projectile_object_name.Length <= 0)
        {
            obj = new GameObject("projectile_object");
            obj.transform.position = new Vector3(pos.x, locate_on_ground ? 0.1f : pos.y, pos.z);
            obj.transform.rotation = Quaternion.Euler(0, Character.GetRotation(), 0) * obj.transform.rotation;
        }
        else
        {
            var sample = ARPGObjectManager.GetManager().GetOriginalModel(projectile_object_name);
            obj = (UnityEngine.GameObject)GameObject.Instantiate(sample, samplepos, samplerot * sample.transform.rotation);
        }

        var shot = obj.AddComponent<SkillProjectile01>();
        // The first target, with the lowest HP ratio, becomes the primary target, or -1 when there
        // is none. The full list is passed only when it is non-empty.
        int target = (targetIdList.Count > 0) ? targetIdList[0] : -1;
        shot.SetParam(Character.DB, Character, skillid, target, target, targetIdList.Count > 0 ? targetIdList : null);

        // 攻撃ヒットのサウンドを当てておく
        var soundshot = DB.GetDBMultiString(skillid, "soundshot", ";");
        // soundshot is a semicolon-separated list, and one entry is picked at random. The caster
        // gets an AudioSource if it has none.
        if (soundshot != null && soundshot.Length > 0)
        {
            var audiosrc = Character.GetTransform().gameObject.GetComponent<AudioSource>();
            if (audiosrc == null)
            {
                audiosrc = Character.GetTransform().gameObject.AddComponent<AudioSource>();
            }

            // The 0.99999 factor keeps the index below the length even when Random.value returns
            // 1.0. Length 3 with value 1.0 gives 2.99997, which truncates to 2.
            int r = (int)(soundshot.Length * 0.99999f * UnityEngine.Random.value);
            ARSound.Play(audiosrc, soundshot[r]);
        }

        // Registration comes last. AddImpact destroys the projectile if its caster ID is not in
        // this manager.
        Character.Manager.AddImpact(shot);
    }

    /// <summary>
    /// インパクトの追加
    /// </summary>
    /// <param name="shot"></param>
    public void AddImpact(SkillProjectile01 shot)
    {
        // An impact is accepted only while its caster exists in this manager, which lets Remove
        // find and destroy it later.
        var ch = GetCharacter(shot.CasterID);
        if (ch == null)
        {
            UnityEngine.Object.Destroy(shot.gameObject);
            return;
        }

        m_ImpactBuffer.Add(shot);
    }

    /// <summary>
    /// インパクトの除去
    /// </summary>
    /// <param name="shot"></param>
    void RemoveImpact(SkillProjectile01 shot)
    {
        // Shots not in the buffer are ignored, so an object is never destroyed twice here.
        if (m_ImpactBuffer.Contains(shot) == false) { return; }

        m_ImpactBuffer.Remove(shot);
        UnityEngine.Object.Destroy(shot.gameObject);
    }

    public void RemoveImpactByClassID(int SkillClassID)
    {
        int i;
        // Matches on skill ID alone, removing that skill's impacts from every caster.
        while ((i = m_ImpactBuffer.FindIndex((arg1) => { return arg1.CasterSkill == SkillClassID; })) >= 0)
        {
            RemoveImpact(m_ImpactBuffer[i]);
        }
    }


    /// <summary>
    /// 指定IDキャラクターの状態特殊効果を返す
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public StatusEffect GetCharacterStatusEffect(int id)
    {
        // Returns the result computed at the start of the latest Update. An ID with no entry gets
        // the shared zero instance.
        if (m_StatusEffectBuffer.ContainsKey(id) == true)
        {
            return m_StatusEffectBuffer[id];
        }

        return StatusEffect.zero;
    }

    /// <summary>
    /// インパクトバッファに格納されているオーラなど、特殊効果の影響を受けるものを処理し
    /// 引数で与えられるキャラクターにおける特殊効果を返す関数
    /// </summary>
    /// <param name="_gim"></param>
    /// <returns></returns>
    StatusEffect ProcessEffect(Character01 _gim)
    {
        var result = new StatusEffect();

        result.effectSkillList = new List<int>();

        for (int i = 0; i < m_ImpactBuffer.Count; i++)
        {
            var imp = m_ImpactBuffer[i];

            // Only aura and condition impacts grant status bonuses. Attack, heal and summon
            // impacts are handled by ProcessImpactBuffer.
            if (imp.SkillType != SkillProjectile01.TYPE.aura &&
                imp.SkillType != SkillProjectile01.TYPE.condition)
            {
                continue;
            }

            // A friend-targeted effect needs the caster's group to be allied toward this
            // character, and an enemy-targeted one needs it to be hostile. Any other target
            // setting passes both tests.
            if (imp.projectile_target == SkillProjectile01.ProjectileTarget.friend &&
                IsGroupAlly(imp.CasterGroup, _gim.GroupID) == false)
            {
                continue;
            }

            if (imp.projectile_target == SkillProjectile01.ProjectileTarget.enemy &&
                IsGroupEnemy(imp.CasterGroup, _gim.GroupID) == false)
            {
                continue;
            }

            // The first matching impact of a skill wins. Later impacts of the same skill are
            // ignored even if their bonuses are larger.
            if (result.effectSkillList.Contains(imp.CasterSkill))
            {
                // 同一スキルによるバフによる特殊効果は重複を避ける
                continue;
            }

            // A non-homing effect applies within AttackRange of the character's centre on the XZ
            // plane. A homing one applies only to the character whose transform it follows.
            if (null == imp.TargetToHoming)
            {
                var diff = imp.Position - _gim.GetCenterPosition();
                diff.y = 0;
                var dist = diff.magnitude;

                if (dist > imp.AttackRange) { continue; }
            }
            else if (imp.TargetToHoming != _gim.GetTransform())
            {
                continue;
            }

            result.effectSkillList.Add(imp.CasterSkill);
            result.attackPowerBonus += imp.Effect_AttackBonus;
            result.defencePowerBonus += imp.Effect_DefenceBonus;
            result.attackSpeedBonus += imp.Effect_AttackSpeedBonus;
            result.moveSpeedBonus += imp.Effect_MoveSpeedBonus;
            // Invincibility is OR-ed, so any single matching impact grants it.
            result.invincible |= imp.Effect_InvincibleBonus;
        }

        return result;
    }

    /// <summary>
    /// 自分与えられたキャラクターに影響を与えるスキルの情報をインパクトバッファから探し、処理する
    /// </summary>
    /// <param name="_gim"></param>
    void ProcessImpactBuffer(Character01 _gim)
    {
        // Walking the buffer backwards keeps the remaining indices valid if the current entry is
        // removed during processing. Aura does nothing here because its bonuses come from
        // ProcessEffect. Condition and any other type fall to default.
        for (int i = m_ImpactBuffer.Count - 1; i >= 0; i--)
        {
            switch (m_ImpactBuffer[i].SkillType)
            {
                case SkillProjectile01.TYPE.attack:
                    ProcessDamage(_gim, m_ImpactBuffer[i]);
                    break;
                    
				case SkillProjectile01.TYPE.heal:
					ProcessHeal(_gim, m_ImpactBuffer[i]);
					break;
					
				case SkillProjectile01.TYPE.aura:
					break;
				case SkillProjectile01.TYPE.summon:
					ProcessSummon(_gim, m_ImpactBuffer[i]);
					break;
					
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// 対象座標にたまたま立っているキャラクターにダメージを与える
    /// </summary>
    /// <param name="_gim"></param>
    /// <param name="_imp"></param>
    void ProcessDamage(Character01 _gim, SkillProjectile01 _imp)
    {
        // A caster never hits itself, invincible targets are immune, and targets allied to the
        // caster's group are skipped.
        if (_imp.CasterID == _gim.ID) { return; }
        if (_gim.IsInvincible() == true) { return; }
        if (IsGroupAlly(_imp.CasterGroup, _gim.GroupID) == true) { return; }

        // ヒット可能なキャラか（攻撃で消えていないか）
        if (_imp.IsHitAvailable(_gim.ID) == false) { return; }

        // ホーミングの場合にはチェックしておく
        if (null != _imp.TargetToHoming && _gim.GetTransform() != _imp.TargetToHoming)
        {
            return;
        }


        Vector3 diff = _imp.Position - _gim.GetCenterPosition();
        // Halving the vertical difference makes the hit volume taller than it is wide. A purely
        // vertical offset of 2 counts as distance 1.
        diff.y *= 0.5f;
        float dist = diff.magnitude;

        var caster = GetCharacter(_imp.CasterID);

        bool highangle = _imp.projectile_move == SkillProjectile01.ProjectileMove.highangle;

        // 傾斜角がきつい場所等を除けば槍などの攻撃は、攻撃判定のルートに以下の判定が付くので問題ない
        // 最も射程に近いポイントが他キャラとの衝突判定に引っかかる場合はヒットとする
        bool isHit =
            caster != null &&
            dist < _imp.AttackRange + _gim.GetSizeRadius() &&
            (highangle ||
            _gim.IsBuilding() ||
            IsOpenRoute(_imp.PositionStartup, _gim.GetPosition()));

        if (isHit)
        {
            // Hit chance is HitRate minus EvadeRate. 0.9 against 0.2 lands 70% of the time, and a
            // non-positive difference always misses.
            if (UnityEngine.Random.value < (_imp.HitRate - _gim.EvadeRate))
            {
                // Raw damage is AttackPower × (0.8–1.2 + caster attack bonus). With AttackPower
                // 50, a random factor of 1.0 and bonus 0.1, the result is 55. A critical then
                // doubles it to 110.
                float damage = ((_imp.AttackPower * (UnityEngine.Random.value * 0.4f - 0.2f + 1.0f + GetCharacterStatusEffect(_imp.CasterID).attackPowerBonus)));
                bool isCritical = _imp.CriticalPower > UnityEngine.Random.value;

                if (isCritical)
                {
                    damage *= 2;
                }

                // Defence is scaled by the target's own bonus. DefensePower 20 with bonus 0.5
                // gives 30, so 110 becomes 80 before resistance.
                float defence = _gim.DefensePower * (1.0f + GetCharacterStatusEffect(_gim.ID).defencePowerBonus);
                float finalDamage = damage - defence;
                // Resistance scales what is left, and the result never drops below 1. Even fully
                // out-defended hits deal 1 damage.
                finalDamage = Mathf.Max(finalDamage * _imp.CalcResist(_gim), 1.0f);

                if (caster != null)
                {
                    caster.PlaySoundClipRandom(DB.GetDBMultiString(_imp.CasterSkill, "blow_sound", ";"));
                }

                if (_imp.IsSmashAttack)
                {
                    AddQuake(0.22f);
                }

                if (!_gim.IsDead())
                {
                    // The white damage number floats above the target's head with a small random
                    // sideways offset.
                    ARPGTextMesh.AddTextMeshNumber((int)(Mathf.Abs(finalDamage)), 1.0f, 0.04f, _gim.GetCenterPosition() + _gim.GetSizeRadius() * Vector3.up + new Vector3(UnityEngine.Random.value - 0.5f, 0, 0), -m_Camera.transform.forward, Vector3.one, Color.white);
                }

                if (caster != null)
                {
                    Vector3 v;
                    // Melee knockback points away from the caster. Projectiles push away from the
                    // impact point.
                    if (_imp.projectile_move == SkillProjectile01.ProjectileMove.melee)
                    {
                        v = (_gim.GetCenterPosition() - caster.GetCenterPosition()).normalized;
                    }
                    else
                    {
                        v = (_gim.GetCenterPosition() - _imp.Position).normalized;
                    }

                    // The angle is degrees(atan2(z, -x)) + 90. A direction of (0,0,1) gives 90 +
                    // 90 = 180.
                    _gim.Damage(finalDamage, Mathf.Rad2Deg * Mathf.Atan2(v.z, -v.x) + 90, _imp.CasterSkill);
                }
            }
            else
            {
                // A missed roll shows the "avoid" panel instead of damage.
                if (!_gim.IsDead())
                {
                    ARPGTextMesh.AddTextPanelEffect("avoid", Time.time, 0.6f, new Vector3(0, 2f, 0), _gim.GetTransform());
                }
            }

            // The hit is recorded on both impact and caster after a dodge too, so a dodged target
            // cannot be hit again by this impact. caster is non-null here because isHit required
            // it.
            _imp.Hit(_gim.ID);
            caster.Hit(_gim.ID, _imp.CasterSkill);
        }
    }

    /// <summary>
    /// 対象座標にたまたま立っているキャラクターのHPを回復する
    /// </summary>
    /// <param name="_gim"></param>
    /// <param name="_imp"></param>
    void ProcessHeal(Character01 _gim, SkillProjectile01 _imp)
    {
        // Only hostile characters are skipped, so neutral characters in range can be healed too.
        if (IsGroupEnemy(_imp.CasterGroup, _gim.GroupID) == true) { return; }  // 自分に敵対するキャラならスキップする
        if (_gim.IsDead() || _gim.IsBuilding()) { return; }                   // 対象が既にやられている場合はスキップする

        // ヒット可能なキャラか（ヒールで消えていないか）
        if (_imp.IsHitAvailable(_gim.ID) == false) { return; }

        Vector3 v = _imp.Position - _gim.GetCenterPosition();
        v.y = 0;
        float dist = v.magnitude;
        var caster = GetCharacter(_imp.CasterID);
        // Range is tested on the XZ plane with a strict comparison, and a heal impact has no
        // homing check. The green number appears even when the caster is gone, but HP is restored
        // only while the caster exists. The hit is recorded either way.
        if (_imp.AttackRange > dist && _gim.IsBuilding() == false)
        {
            float heal = _imp.HealPower;
            bool isCritical = _imp.CriticalPower > UnityEngine.Random.value;

            if (isCritical)
            {
                heal *= 2;
            }

            if (!_gim.IsDead())
            {
                ARPGTextMesh.AddTextMeshNumber((int)(Mathf.Abs(heal)), 1.0f, 0.04f, _gim.GetCenterPosition() + _gim.GetSizeRadius() * Vector3.up + new Vector3(UnityEngine.Random.value - 0.5f, 0, 0), -m_Camera.transform.forward, Vector3.one, Color.green);
            }

            if (caster != null)
            {
                if (_gim.IsDead() == false)
                {
                    _gim.Heal(heal);
                }
            }

            _imp.Hit(_gim.ID);
        }
    }

    /// <summary>
    /// 対象座標にたまたま立っているキャラクターの能力値を変化させる
    /// </summary>
    /// <param name="_gim"></param>
    /// <param name="_imp"></param>
    void ProcessAura(Character01 _gim, SkillProjectile01 _imp)
    {
        if (IsGroupEnemy(_imp.CasterGroup, _gim.GroupID) == true) { return; }  // 自分に敵対するキャラならスキップする
        if (_gim.IsDead() || _gim.IsBuilding()) { return; }                   // 対象が既にやられている場合はスキップする

        // ヒット可能なキャラか（ヒールで消えていないか）
        if (_imp.IsHitAvailable(_gim.ID) == false) { return; }
    }

    /// <summary>
    /// 召還
    /// </summary>
    /// <param name="_gim"></param>
    /// <param name="_imp"></param>
    void ProcessSummon(Character01 _gim, SkillProjectile01 _imp)
    {
        // A summon impact acts only on its own caster. IsFinished and Finish make it spawn once
        // even though it is visited every frame.
        if (_imp.CasterID != _gim.ID) { return; } // 自分のみに影響があるスキル

        if (_imp.IsFinished() == false)
        {
            var summon_id = _gim.DB.GetDBInteger(_imp.CasterSkill, "summon_id");
            int summon_qty = _gim.DB.GetDBInteger(_imp.CasterSkill, "summon_qty");
            // summon_qty units are attempted. Each one goes through DoSummonSkill's own max-count
            // check, so fewer may appear.
            for (int i = 0; i < summon_qty; i++)
            {
                DoSummonSkill(_gim, _imp, summon_id);
            }

            _imp.Finish();
        }
    }

    Character01 DoSummonSkill(Character01 _gim, SkillProjectile01 _imp, int summonclassID)
    {
        // 自分が立っている地面が空いていなければ、左右をある程度試しながら召還する
        Vector3 pos = _imp.transform.position;
        // When the impact spot is blocked, points one forward-length away are tried at 0, ±45,
        // ±90, ±135 and 180 degrees from the impact's facing. The first open one is used, and if
        // none is open the last point tried, directly behind, is kept.
        if (IsOpenPlace(pos) == false)
        {
            float[] dtable = { 0, 45, -45, 90, -90, 135, -135, 180 };
            for (int i = 0; i < dtable.Length; i++)
            {
                Vector3 forward = Quaternion.Euler(0, dtable[i], 0) * _imp.transform.forward;
                pos = new Vector3(_imp.transform.position.x + forward.x, 0, _imp.transform.position.z + forward.z);

                if (IsOpenPlace(pos) == true)
                {
                    break;
                }
            }
        }

        // The limit covers every existing instance of the summoned class, in any group and dead or
        // alive.
        int count = (int)DB.GetDBNumber(_imp.CasterSkill, "summon_maxcount");
        var charaList = GetCreatedClass(summonclassID);
        if (charaList.Count >= count)
        {
            // 最大召還数に達していたら生み出さない
            return null;
        }

        // Up to 0.001 of random jitter keeps summons spawned at one spot from coinciding exactly.
        // Coincident centres give FixedUpdate a zero side vector, which would push nothing apart.
        Character01 summoned = Create(summonclassID,
            _gim.GroupID,
            pos.x + (UnityEngine.Random.value * 0.001f),
            pos.z + (UnityEngine.Random.value * 0.001f),
            _imp.transform.rotation.eulerAngles.y);

        // The summon joins the caster's battle formation.
        summoned.SetBattleFormationOrder(_gim, -1);
        return summoned;
    
    }

    /// <summary>
    /// ドロップアイテムの拾得判定を処理する
    /// </summary>
    /// <param name="_char"></param>
    public bool ContactDroppedItem(Character01 _char)
    {
        List<int> deadList = new List<int>();

        foreach (var ch in m_CharacterDropItem)
        {
            if (_char == ch || ch.Type != Character01.CHARTYPE.dropitem) { continue; }
            // Items whose TimeAlive is within the last second cannot be picked up yet.
            if (ch.TimeAlive + 1.0f > Time.time) { continue; }

            // The pickup radius is 2 plus the item's radius, measured in full 3D with height
            // included.
            float threshold = 2.0f + ch.GetSizeRadius();
            Vector3 dist = ch.GetPosition() - _char.GetPosition();

            if (dist.magnitude > threshold)
            {
                continue;
            }

            int skillid = DB.GetDBInteger(ch.ClassID, "gimmick_skill");
            // The item's gimmick skill fires as if the picker cast it at the item's position.
            InvokeSkill(DB, _char, skillid, ch.GetPosition());

            deadList.Add(ch.ID);

            _char.PlaySoundClipRandom(DB.GetDBMultiString(ch.ClassID, "dead_sound", ";"));

            var effect = DB.GetDBString(ch.ClassID, "dead_effect");
            if (!string.IsNullOrEmpty(effect))
            {
                AREffect.CreateInstance(effect, ch.GetPosition(), ch.GetRotation());
            }
        }
        // Removal waits until the loop ends because Remove edits m_CharacterDropItem, which the
        // foreach is enumerating.
        foreach (int i in deadList)
        {
            Remove(i);
        }

        // Returns true when at least one item was picked up.
        return deadList.Count > 0;
    }


    /// <summary>
    /// 自分にコアックス効果があるキャラと range2 にいるキャラの集合を返す
    /// </summary>
    /// <param name="caster"></param>
    /// <returns></returns>
    public List<int> CoaxContact(Character01 caster)
    {
        List<int> list = new List<int>();

        foreach (var ch in m_CharacterCanBeCoaxed)
        {
            // なぜか this なキャラを対象にしていたらスキップする
            if (ch == caster || ch.CoaxResult_ClassID <= 0 || ch.IsDead()) { continue; }

            // The contact radius is 3.5 plus the target's radius, measured in full 3D.
            float range2 = 3.5f + ch.GetSizeRadius();
            Vector3 dist = ch.GetPosition() - caster.GetPosition();

            if (dist.magnitude > range2)
            {
                continue;
            }

            list.Add(ch.ID);
        }

		// Returns IDs sorted ascending, or null rather than an empty list when nothing is in
		// range.
		if (list.Count > 0)
		{
			list.Sort();
			return list;
		}

		return null;
	}

    /// <summary>
    /// 自分との接触で引き起こした対象キャラクター(ch)のコアックス効果を実行する
    /// </summary>
    /// <param name="chID"></param>
    public void CoaxTarget(Character01 caster, int chID)
    {
        var oldCharacter = GetCharacter(chID);
        if (oldCharacter == null)
        {
            return;
        }

        // Coaxing replaces the character with class coax_id. A value of 0 or less leaves it
        // untouched.
        int newid = DB.GetDBInteger(oldCharacter.ClassID, "coax_id");

        if (newid > 0)
        {
            int coax_group = DB.GetDBInteger(oldCharacter.ClassID, "coax_group");
            // A coax_group of 0 or less hands the new character to the caster's group.
            if (coax_group <= 0)
            {
                coax_group = caster.GroupID;
            }

            var newCharacter = Create(newid, coax_group, oldCharacter.GetPosition().x, oldCharacter.GetPosition().z, 0);

            // The replacement takes over the old transform, facing, level and experience, and
            // joins the caster's formation.
            newCharacter.GetTransform().position = oldCharacter.GetTransform().position;
            newCharacter.GetTransform().rotation = oldCharacter.GetTransform().rotation;
            newCharacter.SetRotation(oldCharacter.GetRotation());
            newCharacter.SetCharacterLevel(oldCharacter.m_StatusLevel, oldCharacter.m_StatusExp, true);
            newCharacter.SetBattleFormationOrder(caster, -1);

            // The old character is removed last, after its data has been copied. Any impacts it
            // cast are destroyed along with it.
            Remove(chID);
        }
    }


    /// <summary>
    /// キャラクターのビヘイビア処理
    /// </summary>
    public void Update()
    {
        foreach (var c in CharacterList)
        {
            // Status effects are recomputed from scratch each frame and overwrite the previous
            // entry. Damage resolved later in this Update reads these fresh values.
            var effect = ProcessEffect(c);
            if (m_StatusEffectBuffer.ContainsKey(c.ID))
            {
                m_StatusEffectBuffer[c.ID] = effect;
            }
            else
            {
                m_StatusEffectBuffer.Add(c.ID, effect);
            }
        }

        // キャラクターの上を通り過ぎる弾の処理
        for (int i = CharacterList.Count - 1; i >= 0; i--)
        {
            ProcessImpactBuffer(CharacterList[i]);
        }

        // 弾のヴィヘイビア処理と削除処理
        int index;
        while ((index = m_ImpactBuffer.FindIndex((arg1) => { return arg1.IsRemovable(); })) >= 0)
        {
            // OnFinishSkill runs before RemoveImpact destroys the object.
            m_ImpactBuffer[index].OnFinishSkill();
            RemoveImpact(m_ImpactBuffer[index]);
        }

        // ToArray snapshots the list, so characters created or removed inside c.Update do not
        // break the enumeration.
        foreach (var c in CharacterList.ToArray())
        {
            c.Update();
        }
    }

    /// <summary>
    /// Decides whether ch is pushed away by barrier_ch. The checks run in order and the first match
    /// wins. A monster of size 1 against a monster of size 2 is pushed by the size rule. A hero
    /// against a monster skips the size rule and is pushed by the monster rule. A hero against a
    /// drop item is not pushed unless the item is a building or invincible.
    /// </summary>
    bool IsCharacterRepulsive(Character01 ch, Character01 barrier_ch)
    {
        if (barrier_ch.Type == Character01.CHARTYPE.hero && ch.Type == Character01.CHARTYPE.hero) { return false; }
        if (barrier_ch.Type == Character01.CHARTYPE.hero && ch.Type == Character01.CHARTYPE.summon) { return true; }
        if (barrier_ch.Type == Character01.CHARTYPE.summon && ch.Type == Character01.CHARTYPE.hero) { return false; }
        if (barrier_ch.Type == Character01.CHARTYPE.summon && ch.Type == Character01.CHARTYPE.summon) { return true; }
        if (ch.Type != Character01.CHARTYPE.hero && ch.IsRigid() != Character01.RIGIDTYPE.DAMAGED && barrier_ch.CharSize >= ch.CharSize) { return true; }
        if (barrier_ch.IsBuilding() || barrier_ch.IsInvincible()) { return true; }
        if (barrier_ch.Type == Character01.CHARTYPE.boss) { return true; }
        if (barrier_ch.Type == Character01.CHARTYPE.chest) { return true; }
        if (barrier_ch.Type == Character01.CHARTYPE.monster) { return true; }
        if (barrier_ch.Type == Character01.CHARTYPE.npc) { return true; }
        if (barrier_ch.Type == Character01.CHARTYPE.pylon) { return true; }
        if (barrier_ch.Type == Character01.CHARTYPE.trigger) { return true; }
        return false;
    }

    /// <summary>
    /// キャラクターの物理的処理
    /// </summary>
    public void FixedUpdate()
    {
        // Each character's own physics step runs before overlaps are resolved, so the push works
        // from this frame's positions.
        foreach (var c in CharacterList)
        {
            c.FixedUpdate();
        }

        for (int i = 0; i < m_CharacterList.Count; i++)
        {
            Character01 ch = m_CharacterList[i];
            if (ch.IsDead() || ch.IsActive() == false) { continue; }

            // Starting at i + 1 visits each unordered pair once. The two directions are then
            // decided separately, so both, one or neither of the pair may move.
            for (int j = i + 1; j < m_CharacterList.Count; j++)
            {
                Character01 barrier_ch = m_CharacterList[j];
                if (barrier_ch.IsDead() || barrier_ch.IsActive() == false) { continue; }

                // キャラクターの重なり判定
                if ((ch.GetCenterPosition() - barrier_ch.GetCenterPosition()).magnitude < (ch.GetSizeRadius() + barrier_ch.GetSizeRadius()) * 0.5f)
                {
                    Vector3 side = ch.GetPosition() - barrier_ch.GetPosition();
                    side.y = 0;
                    // 自分と相手の関係による侵入の仕方

                    if (IsCharacterRepulsive(ch, barrier_ch) && !ch.IsUsingTracingWall() && ch.IsPathwayFinished())
                    {
                        ch.AddPosition(0.15f * ch.GetRepulsionFactor() * side.normalized, false);
                    }
                    if (IsCharacterRepulsive(barrier_ch, ch) && !barrier_ch.IsUsingTracingWall() && barrier_ch.IsPathwayFinished())
                    {
                        barrier_ch.AddPosition(-0.15f * barrier_ch.GetRepulsionFactor() * side.normalized, false);
                    }
                }
            }
        }
    }

}
