/*
 * One battle character as a plain object, with its stats taken from the DB row of its class id
 * plus, for party members, equipment bonuses from ARPGNetwork. The character manager drives it:
 * Update picks one behaviour per frame (attack a target in reach, walk toward it, walk an assigned
 * pathway, or follow a formation leader) and sets m_Velocity, which FixedUpdate then applies only
 * where the ground is open. Damage and Heal change StatusHP, and Hit retargets. IDs come from a
 * static counter shared by all instances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 戦闘キャラクター（モデルを持つ）
/// </summary>
public class Character01
{
    public enum CHARTYPE
    {
        none,
        hero,
        summon,
        monster,
        boss,
        npc,
        chest,
        pylon,
        trigger,
        dropitem,
        building,
        weapon,
        shield,
        armor,
        pants,
        belt,
        ring,
    }

    public enum CHARSIZE
    {
        small,
        medium,
        large,
        big,
    }

    public enum RIGIDTYPE
    {
        NONE,
        DAMAGED,
    }

    /// <summary>
    /// コアックスにかかる時間
    /// </summary>
    const float COAX_DELAY = 2.0f;

    /// <summary>
    /// 経路を歩いている間に敵を見つける距離
    /// </summary>
    const float SIGHT_RANGE = 12.0f;

    /// <summary>
    /// Shared by all characters and not reset here, so IDs stay unique in the process; 0 is never
    /// given out.
    /// </summary>
    static int m_IncrementalID = 0;

    public ARPGCharacterManager Manager { get; private set; }
    public ARDBAccess2 DB { get; private set; }
    public int ID { get; private set; }
    public int ClassID { get; private set; }
    public int GroupID { get; private set; }
    public CHARTYPE Type { get; private set; }
    public CHARSIZE CharSize { get; private set; }
    public int CoaxResult_ClassID { get; private set; }
    public float TimeAlive { get; private set; }
    public float TimeDead { get; private set; }

    public int m_StatusLevel;
    public int m_StatusExp;
    public float StatusHP { get; private set; }
    public float StatusHPMax { get; private set; }
    /// <summary>
    /// 0 when StatusHPMax is 0, avoiding a division by zero.
    /// </summary>
    public float StatusHPRatio { get { return StatusHPMax > 0 ? StatusHP / StatusHPMax : 0; } }

    public float HitRate { get; private set; }
    public float EvadeRate { get; private set; }
    public float AttackPower { get; private set; }
    public float CriticalPower { get; private set; }
    public float DefensePower { get; private set; }
    public float AttackSpeed { get; private set; }
    public float MoveSpeed { get; private set; }
    /// <summary>
    /// Resistances are fractions made from DB percentages.
    /// </summary>
    public float res_normal;
    public float res_fire;
    public float res_ice;

    ARMaterialSwap m_Model;
    Transform m_Transform;
    float m_Rotation;
    int m_NormalSkill;
    /// <summary>
    /// -1 means no target.
    /// </summary>
    int m_TargetID = -1;
    float m_TimeNextAttack;
    float m_TimeRigidEnd;
    /// <summary>
    /// Set in Update, applied in FixedUpdate, and cleared at the start of every Update.
    /// </summary>
    Vector3 m_Velocity;
    bool m_TracingWall;
    TestPathwayCarrier m_Pathway;
    /// <summary>
    /// Distance walked along the pathway in path length units.
    /// </summary>
    float m_PathwayProgress;
    Character01 m_FormationLeader;
    ARPGCOAXPROGRESS m_CoaxProgress;

    public Character01(ARPGCharacterManager _manager, int classID, int groupID, float baseX, float baseY, float baseRotation)
    {
        Manager = _manager;
        DB = ARDBAccess2.CreateDB();
        // Pre-increment, so the first character gets ID 1.
        ID = ++m_IncrementalID;
        ClassID = classID;
        GroupID = groupID;
        Type = DB.GetDBEnum<CHARTYPE>(classID, "char_type");
        CharSize = DB.GetDBEnum<CHARSIZE>(classID, "char_size");
        CoaxResult_ClassID = DB.GetDBInteger(classID, "coax_id");
        m_NormalSkill = DB.GetDBInteger(classID, "normal_skill");
        TimeAlive = Time.time;

        m_Model = CreateCharacter(ARPGObjectManager.GetManager().GetOriginalModel(DB.GetDBString(classID, "model_id")), "character" + ID);
        m_Transform = m_Model.transform;
        m_Transform.position = new Vector3(baseX, 0, baseY);
        // scale_base is a percentage: 150 gives a scale of 1.5.
        m_Transform.localScale = DB.GetDBNumber(classID, "scale_base") * 0.01f * Vector3.one;
        SetRotation(baseRotation);

        // Gives every character level 1 stats and full HP; party members are set again by their
        // creator.
        SetCharacterLevel(1, 0, true);
    }

    /// <summary>
    /// レベルによる能力値 : base + level_field * level
    /// </summary>
    public static float GetLevelStatus(ARDBAccess2 DB, int classid, int level, string base_field, string level_field)
    {
        // With base_hp 100, level_hp 20 and level 5 this gives 200.
        return DB.GetDBNumber(classid, base_field) + DB.GetDBNumber(classid, level_field) * level;
    }

    /// <summary>
    /// モデルを生成して名前をつけ、シルエット用のマテリアルスワップを返す
    /// </summary>
    public static ARMaterialSwap CreateCharacter(GameObject model, string name)
    {
        // The stored model is copied; the swap component is added when missing so Damage can
        // always blink the model.
        var obj = (GameObject)GameObject.Instantiate(model);
        obj.name = name;
        var swap = obj.GetComponent<ARMaterialSwap>();
        if (swap == null)
        {
            swap = obj.AddComponent<ARMaterialSwap>();
        }
        return swap;
    }

    /// <summary>
    /// アイテムの種類が装備スロットに合うか
    /// </summary>
    public static bool IsEqualType(CHARTYPE type, ARPGNetwork.EQUIPMENT equip)
    {
        switch (equip)
        {
            case ARPGNetwork.EQUIPMENT.WEAPON: return type == CHARTYPE.weapon;
            case ARPGNetwork.EQUIPMENT.SHEILD: return type == CHARTYPE.shield;
            case ARPGNetwork.EQUIPMENT.ARMOR: return type == CHARTYPE.armor;
            case ARPGNetwork.EQUIPMENT.PANTS: return type == CHARTYPE.pants;
            case ARPGNetwork.EQUIPMENT.BELT: return type == CHARTYPE.belt;
            case ARPGNetwork.EQUIPMENT.RING: return type == CHARTYPE.ring;
        }
        return false;
    }

    /// <summary>
    /// レベルと経験値を設定して能力値を計算し直す（パーティーメンバーは装備とパッシブスキルも）
    /// </summary>
    public void SetCharacterLevel(int level, int exp, bool full)
    {
        // Read before StatusHPMax changes so a non-full call keeps the proportion: 50 of 100 HP,
        // then a maximum of 120, gives 60.
        float ratio = StatusHPRatio;
        m_StatusLevel = level;
        m_StatusExp = exp;

        AttackPower = GetLevelStatus(DB, ClassID, level, "base_attack", "level_attack");
        DefensePower = GetLevelStatus(DB, ClassID, level, "base_defense", "level_defense");
        // Truncated to whole HP before equipment HP is added.
        StatusHPMax = (int)GetLevelStatus(DB, ClassID, level, "base_hp", "level_hp");
        HitRate = DB.GetDBNumber(ClassID, "hit_rate") * 0.01f;
        CriticalPower = DB.GetDBNumber(ClassID, "critical") * 0.01f;
        EvadeRate = DB.GetDBNumber(ClassID, "evade_rate") * 0.01f;
        AttackSpeed = DB.GetDBNumber(ClassID, "atk_speed") * 0.01f;
        MoveSpeed = DB.GetDBNumber(ClassID, "move_speed");
        res_normal = DB.GetDBNumber(ClassID, "res_normal") * 0.01f;
        res_fire = DB.GetDBNumber(ClassID, "res_fire") * 0.01f;
        res_ice = DB.GetDBNumber(ClassID, "res_ice") * 0.01f;

        // Equipment only counts for party members.
        if (ARPGNetwork.IsPartyMember(ClassID))
        {
            AttackPower += ARPGNetwork.GetCharacterEquipAttackPower(DB, ClassID);
            DefensePower += ARPGNetwork.GetCharacterEquipDefensePower(DB, ClassID);
            StatusHPMax += ARPGNetwork.GetCharacterEquipHitpoint(DB, ClassID);
            HitRate += ARPGNetwork.GetCharacterEquipHitRate(DB, ClassID) * 0.01f;
            CriticalPower += ARPGNetwork.GetCharacterEquipCriticalRate(DB, ClassID) * 0.01f;
            EvadeRate += ARPGNetwork.GetCharacterEquipEvadeRate(DB, ClassID) * 0.01f;
            AttackSpeed += ARPGNetwork.GetCharacterEquipAttackSpeed(DB, ClassID) * 0.01f;
        }

        StatusHP = full ? StatusHPMax : StatusHPMax * ratio;
    }

    /// <summary>
    /// 隊列の先頭（召喚主）を追いかける
    /// </summary>
    public void SetBattleFormationOrder(Character01 leader, int order)
    {
        // Only the leader is kept; Update follows it.
        m_FormationLeader = leader;
    }

    /// <summary>
    /// 経路を歩かせる
    /// </summary>
    public void SetPathway(TestPathwayCarrier pathway)
    {
        m_Pathway = pathway;
        // Starts again from the beginning of the path.
        m_PathwayProgress = 0;
    }

    public void Destroy()
    {
        if (m_Model != null)
        {
            UnityEngine.Object.Destroy(m_Model.gameObject);
        }
    }

    public bool IsDead() { return StatusHP <= 0; }
    public bool IsInvincible() { return Manager.GetCharacterStatusEffect(ID).invincible; }
    public bool IsBuilding() { return Type == CHARTYPE.building; }
    public bool IsActive() { return m_Model != null && m_Model.gameObject.activeSelf; }
    /// <summary>
    /// Stunned while the game time is before m_TimeRigidEnd.
    /// </summary>
    public RIGIDTYPE IsRigid() { return Time.time < m_TimeRigidEnd ? RIGIDTYPE.DAMAGED : RIGIDTYPE.NONE; }
    public bool IsUsingTracingWall() { return m_TracingWall; }
    /// <summary>
    /// A character with no pathway counts as finished.
    /// </summary>
    public bool IsPathwayFinished() { return m_Pathway == null || m_PathwayProgress >= m_Pathway.GetLastProgress(); }

    public Transform GetTransform() { return m_Transform; }
    public Vector3 GetPosition() { return m_Transform.position; }
    /// <summary>
    /// Raised by the size radius above the ground position.
    /// </summary>
    public Vector3 GetCenterPosition() { return m_Transform.position + GetSizeRadius() * Vector3.up; }
    public Vector3 GetDirection() { return Quaternion.Euler(0, m_Rotation, 0) * Vector3.forward; }
    public float GetRotation() { return m_Rotation; }

    public float GetSizeRadius()
    {
        switch (CharSize)
        {
            case CHARSIZE.medium: return 0.75f;
            case CHARSIZE.large: return 1.0f;
            case CHARSIZE.big: return 2.0f;
        }
        // small, and any other size, has radius 0.5.
        return 0.5f;
    }

    public float GetRepulsionFactor() { return CharSize == CHARSIZE.big ? 0.2f : 1.0f; }

    public void SetRotation(float rotation)
    {
        m_Rotation = rotation;
        m_Transform.rotation = Quaternion.Euler(0, rotation, 0);
    }

    /// <summary>
    /// 水平方向に向ける
    /// </summary>
    void FaceTo(Vector3 direction)
    {
        // Maps a horizontal direction to a yaw: +z gives 0 degrees and +x gives 90.
        SetRotation(Mathf.Atan2(direction.z, -direction.x) * Mathf.Rad2Deg - 90);
    }

    /// <summary>
    /// 移動（bIgnoreGrid が false なら空いている地面にだけ）
    /// </summary>
    public void AddPosition(Vector3 delta, bool bIgnoreGrid)
    {
        // A move onto closed ground is dropped entirely, not shortened.
        Vector3 pos = m_Transform.position + delta;
        if (bIgnoreGrid || Manager.IsOpenPlace(pos))
        {
            m_Transform.position = pos;
        }
    }

    public void PlaySoundClipRandom(string[] clips)
    {
        Manager.PlaySoundClipRandom(clips, 1.0f);
    }

    /// <summary>
    /// ダメージを受ける : 点滅、硬直（スキルの rigidfactor）、HPがなくなれば死亡
    /// </summary>
    public void Damage(float damage, float angle, int skill)
    {
        // Death effects and sound fire once, since a dead character takes no further damage.
        if (IsDead()) { return; }

        StatusHP = Mathf.Max(0, StatusHP - damage);
        m_Model.SwapMaterial(0.3f, Color.white, ARMaterialSwap.TYPE.BLINK, 1.0f);

        // rigidfactor is in hundredths of a second: 50 stuns for 0.5 s. Buildings are neither
        // stunned nor turned.
        float rigid = DB.GetDBNumber(skill, "rigidfactor") / 100f;
        if (rigid > 0 && !IsBuilding())
        {
            m_TimeRigidEnd = Time.time + rigid;
            SetRotation(angle);
        }

        if (IsDead())
        {
            // ARPGProcess01 removes non-party characters 1.5 s after this time.
            TimeDead = Time.time;
            m_Velocity = Vector3.zero;
            PlaySoundClipRandom(DB.GetDBMultiString(ClassID, "dead_sound", ";"));
            var effect = DB.GetDBString(ClassID, "dead_effect");
            if (!string.IsNullOrEmpty(effect))
            {
                AREffect.CreateInstance(effect, GetPosition(), GetRotation());
            }
        }
    }

    public void Heal(float heal)
    {
        if (IsDead()) { return; }
        // Healing is capped at the maximum and does nothing once dead.
        StatusHP = Mathf.Min(StatusHPMax, StatusHP + heal);
    }

    /// <summary>
    /// 攻撃が当たった相手を今の標的にする
    /// </summary>
    public void Hit(int targetID, int skill)
    {
        m_TargetID = targetID;
    }

    /// <summary>
    /// 標的 : 当てた相手が生きていればそのまま、いなければ最も近い敵
    /// </summary>
    Character01 FindTarget(out float dist)
    {
        // The current target is kept while it lives and is still an enemy; distances are
        // horizontal.
        var target = Manager.GetCharacter(m_TargetID);
        if (target != null && !target.IsDead() && Manager.IsRelatedAsEnemy(this, target))
        {
            Vector3 v = target.GetPosition() - GetPosition();
            v.y = 0;
            dist = v.magnitude;
            return target;
        }
        // While a pathway is being walked only enemies within SIGHT_RANGE are seen; after it, any
        // distance. With none found the target becomes -1.
        Manager.GetNearestEnemy(this, 0, IsPathwayFinished() ? float.MaxValue : SIGHT_RANGE, false, out target, out dist);
        m_TargetID = (target != null) ? target.ID : -1;
        return target;
    }

    /// <summary>
    /// キャラクターのビヘイビア : 敵に向かって移動し、届けば通常スキルで攻撃する
    /// </summary>
    public void Update()
    {
        // Cleared first so a dead or stunned character stops moving in the next FixedUpdate.
        m_Velocity = Vector3.zero;
        m_TracingWall = false;
        if (IsDead() || IsRigid() == RIGIDTYPE.DAMAGED) { return; }

        var effect = Manager.GetCharacterStatusEffect(ID);
        // A bonus of 0.2 gives 1.2 times MoveSpeed.
        float speed = MoveSpeed * (1.0f + effect.moveSpeedBonus);

        if (Type == CHARTYPE.hero)
        {
            // Only heroes pick up drops and coax.
            Manager.ContactDroppedItem(this);
            UpdateCoax();
        }

        float dist = 0;
        // A character with no normal skill never looks for a target.
        var enemy = (m_NormalSkill > 0) ? FindTarget(out dist) : null;
        if (enemy != null)
        {
            Vector3 v = enemy.GetPosition() - GetPosition();
            // Reach is measured to the enemy's edge (distance minus its radius) and also needs an
            // open straight line; otherwise the character closes in.
            if (dist - enemy.GetSizeRadius() <= DB.GetDBNumber(m_NormalSkill, "atkrange") && Manager.IsOpenRoute(GetPosition(), enemy.GetPosition()))
            {
                FaceTo(v);
                if (Time.time >= m_TimeNextAttack)
                {
                    // AttackSpeed 1.5 gives one attack every 0.67 s; the 0.1 floor limits the gap
                    // to 10 s.
                    m_TimeNextAttack = Time.time + 1.0f / Mathf.Max(0.1f, AttackSpeed * (1.0f + effect.attackSpeedBonus));
                    var anim = m_Model.GetComponent<Animation>();
                    if (anim != null) { anim.Play("attack01"); }
                    ARPGCharacterManager.InvokeSkill(DB, this, m_NormalSkill);
                }
            }
            else
            {
                MoveTo(enemy.GetPosition(), speed);
            }
        }
        else if (!IsPathwayFinished())
        {
            // Pathway walking moves the transform directly, skipping the open-ground check in
            // FixedUpdate, and flattens height to 0.
            m_PathwayProgress += speed * Time.deltaTime;
            Vector3 pos, direction;
            m_Pathway.ComputePosition(m_PathwayProgress, true, out pos, out direction);
            m_Transform.position = new Vector3(pos.x, 0, pos.z);
            FaceTo(direction);
        }
        else if (m_FormationLeader != null && !m_FormationLeader.IsDead())
        {
            Vector3 v = m_FormationLeader.GetPosition() - GetPosition();
            v.y = 0;
            // Follows only when farther than 2 plus both radii: a medium leader and a small
            // follower keep 3.25 apart.
            if (v.magnitude > 2.0f + m_FormationLeader.GetSizeRadius() + GetSizeRadius())
            {
                MoveTo(m_FormationLeader.GetPosition(), speed);
            }
        }
    }

    /// <summary>
    /// 触れたキャラクターをコアックスする（触れ続けて COAX_DELAY 秒）
    /// </summary>
    void UpdateCoax()
    {
        // A null contact list drops progress; a new contact starts the timer on the first listed
        // character; after COAX_DELAY seconds on the same target CoaxTarget is called and progress
        // cleared.
        var list = Manager.CoaxContact(this);
        if (list == null)
        {
            m_CoaxProgress = null;
        }
        else if (m_CoaxProgress == null || !list.Contains(m_CoaxProgress.Target))
        {
            m_CoaxProgress = new ARPGCOAXPROGRESS();
            m_CoaxProgress.Target = list[0];
            m_CoaxProgress.TimeStart = Time.time;
            m_CoaxProgress.Delay = COAX_DELAY;
        }
        else if (m_CoaxProgress.TimeStart + m_CoaxProgress.Delay <= Time.time)
        {
            Manager.CoaxTarget(this, m_CoaxProgress.Target);
            m_CoaxProgress = null;
        }
    }

    /// <summary>
    /// 目的地に向かう（障害物があれば経路の次のゲートへ）
    /// </summary>
    void MoveTo(Vector3 target, float speed)
    {
        Vector3 goal = target;
        // When the straight way is blocked the character heads for the next gate and flags that it
        // traces a wall.
        if (!Manager.IsOpenRoute(GetPosition(), target))
        {
            goal = Manager.GetPathNextGate(GetPosition(), target);
            m_TracingWall = true;
        }
        Vector3 v = goal - GetPosition();
        v.y = 0;
        // Avoids normalising a zero vector when already at the goal.
        if (v.magnitude <= 0.0001f) { return; }
        FaceTo(v);
        m_Velocity = v.normalized * speed;
    }

    /// <summary>
    /// キャラクターの物理的処理 : 移動を反映する
    /// </summary>
    public void FixedUpdate()
    {
        // In FixedUpdate, Time.deltaTime is Unity's fixed time step.
        AddPosition(m_Velocity * Time.deltaTime, false);
    }
}
