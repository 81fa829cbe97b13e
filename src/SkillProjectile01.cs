/*
 * Drives one skill projectile or impact. SetParam copies the caster's stats and this skill's table
 * values into cached fields. Start records the spawn pose and plays the skill effect. Update then
 * moves the projectile each frame: it follows the caster, homes on a target, or flies a gravity
 * arc. Hit is called for each struck character; it counts hits, marks the character so it is not
 * hit again, and may spawn a chain-lightning hop or a chained skill. SetParam must run before
 * Start, because Start reads DB and CasterSkill.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class SkillProjectile01 : MonoBehaviour
{
    /// <summary>
    /// Skill table used for every per-skill lookup; each lookup takes a skill ID and a column name.
    /// Assigned only in SetParam.
    /// </summary>
    private ARDBAccess2 DB;

	//-----------------------------------------------------------------------------------------------------
	//	情報

    // 移動開始時間
    float m_TimeStarted;


    // 現在の位置
    private Vector3 m_Position;

    // 生成されたときの位置
    private Vector3 m_PositionStartup;

    // 現在の向き
    private float m_Rotation;

	// トランスフォーム
	private Transform m_Transform;

	// 発射したキャラクター
	private Character01 m_CasterCharacter;
	private Character01 CasterCharacter { get { return m_CasterCharacter; } }

	// 発射したキャラクターID
	public int CasterID {  get; private set; }

	// 発射したキャラクターのクラス
	public int CasterClass {  get; private set; }

	// 発射したキャラクターのグループ
	public int CasterGroup {  get; private set; }

	// 発射した時のスキルID
	public int CasterSkill {  get; private set; }

    // 例外リストリセットの最終時間
    private float m_ResetExceptionList_Latest;

    // 例外リストリセットの継続時間
    private float m_ResetExceptionList_Period;

    //-----------------------------------------------------------------------------------------------------
    //	挙動

    // スピード
    private float m_Speed;

    // 発射角度
    private float m_ShotAngle;

    // 重力
    private float m_Gravity;

    // 高さ
    private float m_Height;

    //-----------------------------------------------------------------------------------------------------
    //	性質

    public Vector3 Position { get { return m_Position; } }
    public Vector3 PositionStartup { get { return m_PositionStartup; } }

	/// <summary>
	/// These four modes are public, but SetParam overwrites them from the skill table.
	/// </summary>
	public ProjectileMove projectile_move;
	public ProjectileTarget projectile_target;
	public ProjectileStuck projectile_stuck;
	public ProjectileHoming projectile_homing;


    //-----------------------------------------------------------------------------------------------------
    //	キャッシュ値

    // [CASHE]HITR
    public float HitRate {  get; private set; }

    // [CASHE]EVDR
    public float EvadeRate {  get; private set; }

    // [CASHE]ATKVAL
    public float AttackPower {  get; private set; }

    // [CASHE]CRTVAL
    public float CriticalPower {  get; private set; }

    // [CASHE]DEFVAL
    public float DefencePower {  get; private set; }

    // [CASHE]HEALVAL
    public float HealPower {  get; private set; }

    // [CASHE]ATKRANGE
    public float AttackRange {  get; private set; }

    // [CASHE]NAEATKRANGE
    public float MinAttackRange {  get; private set; }

	// [CASHE]ATKCLASS
    public ResistType AttackResistType;

    // [CASHE]DURATION
    public float Duration {  get; private set; }

    // [CASHE]HITCOUNT
    public int HitCount {  get; private set; }

    // [CASHE]HITCOUNT_MAX
    public int MaxHitCount {  get; private set; }

    // [CASHE]SMASH
    public bool IsSmashAttack {  get; private set; }

    // [CASHE]RIGIDFACTOR
    public float RigidFactor {  get; private set; }

    // [CASHE]SHOVINGFACTOR
    public float ShovingFactor {  get; private set; }

    // [CASHE]AERIALFACTOR
    public float AerialFactor {  get; private set; }

    //-----------------------------------------------------------------------------------------------------
    //	副次効果の中でタイプがatk系になってるやつ

    // 攻撃力バフ倍率
    public float Effect_AttackBonus {  get; private set; }

    // 防御力バフ倍率
    public float Effect_DefenceBonus {  get; private set; }

    // 攻撃速度バフ倍率
    public float Effect_AttackSpeedBonus {  get; private set; }

    // 移動速度バフ率
    public float Effect_MoveSpeedBonus {  get; private set; }

    // 無敵フラグ
    public bool Effect_InvincibleBonus {  get; private set; }

    //-----------------------------------------------------------------------------------------------------
    //	ターゲット

    // 追撃する地点
    public Transform TargetToHoming;
    
    // 刺さるところ
    private Transform TargetToStuck;

    // 初期の除外対象
    public List<int> ExceptionIDList_Startup = new List<int>();

    // 除外対象
    public List<int> ExceptionIDList = new List<int>();

    // 攻撃対象
    public List<int>  TargetList = new List<int>();

    //-----------------------------------------------------------------------------------------------------
    //	インパクト固有
    public enum ProjectileMove		// 通常飛翔先
    {
        /// <summary>
        /// Only belong gets separate handling, in Update; every other value takes the speed-driven
        /// movement path.
        /// </summary>
        none,		// 該当なし
        melee,
        highangle,
        direct,		// 正面
        belong,		// 術者に追従
    }

    /// <summary>
    /// Read only when a chain-lightning hop picks its next target. For none and all no candidate
    /// list is built, so the hop flies off in a random direction.
    /// </summary>
    public enum ProjectileTarget	// 通常飛翔先
    {
        none,
        enemy,		// 敵
        friend,		// 味方
        all,		// 敵味方
    }

    /// <summary>
    /// With hittarget, SetParam resolves the homing target ID into TargetToHoming.
    /// </summary>
    public enum ProjectileHoming	// 特殊飛翔先
    {
        none,		// 該当なし
        hittarget,	// 敵キャラクター
    }

    /// <summary>
    /// self pins the projectile to the caster. hittarget pins it to the stuck target, but only when
    /// a target list was passed to SetParam.
    /// </summary>
    public enum ProjectileStuck	// 特殊飛翔先
    {
        none,		// 該当なし
        self,	// 術者キャラクター
        hittarget,	// 敵キャラクター
    }
    /// <summary>
    /// Chooses which resistance CalcResist subtracts from 1.
    /// </summary>
    public enum ResistType
    {
        none,
        normal,
        ice,
        fire,
    };

    //-----------------------------------------------------------------------------------------------------
    //	スキルへのフィードバック
    public enum TYPE
    {
        [InspectorName("該当なし")]		none		,// 該当なし
        [InspectorName("通常攻撃")]		attack      ,// 通常攻撃
        [InspectorName("回復")]		    heal	    ,// 回復
        [InspectorName("通常召喚す")]		summon      ,// 通常召喚術
        [InspectorName("継続効果")]		aura        ,// 継続効果
        [InspectorName("常時効果")]		passive     ,// 常時効果
        [InspectorName("ワーピング")]		warp        ,// ワーピング
        [InspectorName("状態異常")]		condition   ,// 状態異常
    }
    /// <summary>
    /// When this is none, Hit never rolls for the chained skill.
    /// </summary>
    public TYPE SkillType = TYPE.none;

    // 連続攻撃フラグ
    public bool m_IsChainLightningSkill = false;

    // 連続上限数
    private int m_ChainLightningCountMax;

    // 連続現在位置
    private int m_ChainLightningCountCurrent;

    // 攻撃力係数
    private float m_AttackPowerMultiplier;

    // 連鎖発動の確率
    private float m_ChainSkillChance;

    // 連鎖発動のスキルID
    private int m_ChainSkillID;

    // 継続発動の確率
    private float m_ContinueSkillChance;

    // 継続発動のスキルID
    private int m_ContinueSkillID;


    // DB以外の情報を受け取るタイプの初期化処理
    public void SetParam(ARDBAccess2 _db, Character01 parent, int SkillID, int homing_target_id = -1, int stuck_target_id = -1, List<int> _TargetIDList = null, List<int> _ExceptionIDList = null, int current_chaincount = 0)
    {
        // Called right after AddComponent and before Start. It fills every cached value from the
        // caster and from the table row for SkillID.
        DB = _db;

        // 開始時間
        m_TimeStarted = Time.time;

        // キャラクタIDをキャッシュ
        m_CasterCharacter = parent;
        CasterID = parent.ID;
        CasterClass = parent.ClassID;
        CasterGroup = parent.GroupID;
        CasterSkill = SkillID;

        // The lists are appended to, not replaced. A second copy of the exceptions is kept so that
        // Update can restore them at each periodic reset.
        if (null != _TargetIDList)
        {
            TargetList.AddRange(_TargetIDList);
        }
        if (null != _ExceptionIDList)
        {
            ExceptionIDList.AddRange(_ExceptionIDList);
            ExceptionIDList_Startup.AddRange(_ExceptionIDList);
        }

        // 攻撃力倍率キャッシュ
        m_AttackPowerMultiplier = DB.GetDBNumber(SkillID, "atk_base") * 0.01f;

        // パラメータ設定
        // キャラクターから情報を取得
        HitRate = CasterCharacter.HitRate;
        EvadeRate = CasterCharacter.EvadeRate;
        // atk_base is a percent, so if atk_base is 150 and the caster's AttackPower is 40,
        // AttackPower becomes 40 × 1.5 = 60. HealPower is derived from attack power in the same
        // way.
        AttackPower = CasterCharacter.AttackPower * m_AttackPowerMultiplier;
        CriticalPower = CasterCharacter.CriticalPower;
        HealPower = CasterCharacter.AttackPower * m_AttackPowerMultiplier; ;

        // SDBから情報を取得
        AttackRange = DB.GetDBNumber(SkillID, "atkrange");
        MinAttackRange = DB.GetDBNumber(SkillID, "minatkrange");
        Duration = DB.GetDBNumber(SkillID, "duration");
        HitCount = 0;
        MaxHitCount = (int)DB.GetDBNumber(SkillID, "maxhitcount");
        // Any nonzero table value turns the flag on.
        IsSmashAttack = 0.0f == DB.GetDBNumber(SkillID, "ispoweratk") ? false : true;
        // The factors are stored in the table as percents; for example 50 becomes 0.5.
        RigidFactor = DB.GetDBNumber(SkillID, "rigidfactor") / 100f;
        ShovingFactor = DB.GetDBNumber(SkillID, "shovingfactor") / 100f;
        AerialFactor = DB.GetDBNumber(SkillID, "aerialfactor") / 100f;

        // CasterSkill equals SkillID at this point, so these lookups read the same table row.
        Effect_AttackBonus = DB.GetDBNumber(CasterSkill, "effect_attackbonus") * 0.01f;
        Effect_DefenceBonus = DB.GetDBNumber(CasterSkill, "effect_defencebonus") * 0.01f;
        Effect_AttackSpeedBonus = DB.GetDBNumber(CasterSkill, "effect_attackspeedbonus") * 0.01f;
        Effect_MoveSpeedBonus = DB.GetDBNumber(CasterSkill, "effect_movespeedbonus") * 0.01f;
        Effect_InvincibleBonus = 0.0f == DB.GetDBNumber(CasterSkill, "effect_invincible") ? false : true;

        // Staggers the status popups. Each popup that is shown starts 2 seconds after the previous
        // one, so a positive attack bonus plus a positive defence bonus show at now and at now +
        // 2.
        float createtime = Time.time;
		if(Effect_AttackBonus > 0)
		{
			ARPGTextMesh.AddTextPanelEffect("stpower_up", createtime, 2f, this.transform);
			createtime += 2;
		}
		if(Effect_AttackSpeedBonus > 0)
		{
			ARPGTextMesh.AddTextPanelEffect("attack_speed_up", createtime, 2f, this.transform);
			createtime += 2;
		}
		if(Effect_AttackSpeedBonus < 0)
		{
			ARPGTextMesh.AddTextPanelEffect("attack_speed_down", createtime, 2f, this.transform);
			createtime += 2;
		}
		if(Effect_DefenceBonus > 0)
		{
			ARPGTextMesh.AddTextPanelEffect("defensive_up", createtime, 2f, this.transform);
			createtime += 2;
		}
		if(Effect_MoveSpeedBonus < 0)
		{
			ARPGTextMesh.AddTextPanelEffect("move_speed_down", createtime, 2f, this.transform);
			createtime += 2;
		}
		if(Effect_AttackBonus > 0)
		{
			ARPGTextMesh.AddTextPanelEffect("attack_speed_up", createtime, 2f, this.transform);
			createtime += 2;
		}
		if(Effect_AttackBonus > 0)
		{
			ARPGTextMesh.AddTextPanelEffect("attack_speed_up", createtime, 2f, this.transform);
			createtime += 2;
		}

        // The reset timer starts now. A reset_period of 0 or less turns resets off, and IsFinished
        // then also ends the projectile once the hit limit is reached.
        m_ResetExceptionList_Latest = Time.time;
        m_ResetExceptionList_Period = DB.GetDBNumber(SkillID, "reset_period");

        // スピード、位置を初期化
        m_Speed = DB.GetDBNumber(SkillID, "speed");
        m_ShotAngle = DB.GetDBNumber(SkillID, "shotangle");
        m_Gravity = DB.GetDBNumber(SkillID, "gravity");
        SkillType = DB.GetDBEnum<TYPE>(SkillID, "skilltype");

        // Nonzero means chain lightning. The current hop depth comes from the parent projectile,
        // and the maximum depth comes from the table.
        m_IsChainLightningSkill = 0.0f == DB.GetDBNumber(SkillID, "chain_lightning") ? false : true;
        m_ChainLightningCountCurrent = current_chaincount;
        m_ChainLightningCountMax = DB.GetDBInteger(SkillID, "chain_lightning_count");

        projectile_move = DB.GetDBEnum<ProjectileMove>(SkillID, "projectile_move");
        projectile_target = DB.GetDBEnum<ProjectileTarget>(SkillID, "projectile_target");
        projectile_stuck = DB.GetDBEnum<ProjectileStuck>(SkillID, "projectile_stuck");
        projectile_homing = DB.GetDBEnum<ProjectileHoming>(SkillID, "projectile_homing");

        m_ChainSkillID = (int)DB.GetDBNumber(SkillID, "chain_skill_id");
        // Chances are stored as percents: 25 becomes 0.25, and the roll succeeds when this is at
        // least Random.value.
        m_ChainSkillChance = DB.GetDBNumber(SkillID, "chain_skill_chance") * 0.01f;
        m_ContinueSkillID = (int)DB.GetDBNumber(SkillID, "continue_skill_id");
        m_ContinueSkillChance = DB.GetDBNumber(SkillID, "continue_skill_chance") * 0.01f;

        AttackResistType = DB.GetDBEnum<ResistType>(SkillID, "atk_type");

        // shotangle seeds the vertical part of the per-second direction (0, m_Height, 1), which
        // Update bends downward by gravity.
        m_Height = m_ShotAngle;

        // Chain lightning always tries to home. If the ID lookup returns null, no homing target is
        // set and the projectile flies the arc path.
        if (projectile_homing == ProjectileHoming.hittarget || m_IsChainLightningSkill)
        {
            Character01 ch = CasterCharacter.Manager.GetCharacter(homing_target_id);
            if (ch != null)
            {
                TargetToHoming = ch.GetTransform();
            }
        }

        if (projectile_stuck == ProjectileStuck.self)
        {
            TargetToStuck = CasterCharacter.GetTransform();
        }
        else if (projectile_stuck == ProjectileStuck.hittarget && null != TargetList && TargetList.Count > 0)
        {
            TargetToStuck = CasterCharacter.Manager.GetCharacter(stuck_target_id).GetTransform();
        }
    }

    // Use this for initialization
    void Start()
    {
        // Computes the yaw in degrees from the flattened forward vector. Forward (0,0,1) gives
        // atan2(1, 0) = 90, minus 90 = 0. Forward (1,0,0) gives 180 − 90 = 90, which matches
        // Quaternion.Euler(0, 90, 0) turning +z toward +x.
        m_Transform = this.transform;
        m_Position = m_Transform.position;
        m_PositionStartup = m_Position;
        Vector3 forward = m_Transform.forward;
        forward.y = 0;
        forward.Normalize();
        m_Rotation = 180.0f / Mathf.PI * Mathf.Atan2(forward.z, -forward.x) - 90.0f;

        // Restarts the lifetime clock, so Duration is counted from Start and not from SetParam.
        m_TimeStarted = Time.time;

        string s = DB.GetDBString(CasterSkill, "skilleffect");
        if(s != null && s.Length > 0)
        {
            AREffect.CreateInstance(s, m_Position, m_Rotation, 0);
        }

    }

    // Update is called once per frame
    void Update()
    {
        // When a period has elapsed, the timer advances by exactly one period rather than jumping
        // to now. The exceptions go back to their startup set and HitCount returns to 0, so
        // characters can be hit again. For example, with period 0.5 and Latest 10.0, a reset at
        // 10.6 moves Latest to 10.5, and the next reset comes after 11.0.
        if (!IsFinished() && 0 < this.m_ResetExceptionList_Period)
        {
            if (this.m_ResetExceptionList_Latest + this.m_ResetExceptionList_Period < Time.time)
            {
                m_ResetExceptionList_Latest += m_ResetExceptionList_Period;
                this.ExceptionIDList.Clear();
                ExceptionIDList.AddRange(ExceptionIDList_Startup);
                this.HitCount = 0;
            }
        }

        // 刺してる対象を追跡
        if (null != TargetToStuck)
        {
            // belong is checked after this, so following the caster takes precedence over being
            // stuck.
            m_Position = this.TargetToStuck.position;
        }

        if (ProjectileMove.belong == projectile_move)
        {
            m_Position = CasterCharacter.GetPosition();
        }
        else if(m_Speed > 0 && IsFinished() == false)
        {
            // Both points are flattened to y = 0, so homing turns the projectile only
            // horizontally. It then moves m_Speed units per second along the new forward
            // direction.
            if (TargetToHoming != null)
            {
                Vector3 a = TargetToHoming.position;
                a.y = 0;
                Vector3 b = transform.position;
                b.y = 0;
                transform.forward = (a - b).normalized;
                m_Position += m_Speed * Time.deltaTime * transform.forward;
            }
            else
            {
                // Moves along the yawed vector (0, m_Height, 1) × speed. With speed 10 and
                // m_Height 0.5, that is 10 forward and 5 up per second, and gravity then lowers
                // m_Height each second.
                Quaternion rot = Quaternion.Euler(0.0f, m_Rotation, 0.0f);
                m_Position += m_Speed * Time.deltaTime * (rot * new Vector3(0.0f, m_Height, 1.0f));
                m_Height -= m_Gravity * Time.deltaTime;
                // The pitch tilts the model to follow the arc as m_Height changes. With zero
                // gravity the pitch stays at 0.
                float pitch = m_Gravity != 0 ? Mathf.Atan2(1.0f, m_Height) * 180.0f / Mathf.PI + 90.0f : 0.0f;
                transform.rotation = Quaternion.Euler(0.0f, m_Rotation, 0.0f) * Quaternion.Euler(pitch, 0.0f, 0.0f);
            }
        }
            // Runs every frame, even when the projectile is finished, so a stuck or belong
            // projectile keeps following its anchor.
            m_Transform.position = m_Position;
    }

    //-----------------------------------------------------------------------------------------------------
    //	ユーティリティ

    public bool IsFinished()
    {
        // The projectile ends when Duration seconds have passed since the start: started at 10
        // with Duration 3, it is finished after 13. The hit limit ends it only when periodic
        // resets are off.
        return Duration + m_TimeStarted < Time.time || (this.HitCount >= this.MaxHitCount && 0 >= this.m_ResetExceptionList_Period);
    }

    public bool IsRemovable()
    {
        // Chain lightning lingers one extra second past Duration, regardless of hits.
        if (this.m_IsChainLightningSkill)
            return (Duration + m_TimeStarted + 1 < Time.time);
        else
            return IsFinished();
    }

    public void Finish()
    {
        // Backdates the start so the time check is true once Time.time moves past now, and fills
        // the hit count.
        m_TimeStarted = Time.time - Duration;
        this.HitCount = this.MaxHitCount;
    }

    // スキル終了時の継続スキル発動
    public void OnFinishSkill()
    {
        // If the continue skill exists in the table and the chance roll passes, spawns it at this
        // pose. With no prefab name an empty GameObject is used. The new projectile gets no target
        // or exception lists.
        if (DB.IsExist(m_ContinueSkillID))
        {
            if (m_ContinueSkillChance >= Random.value)
            {
                string prefabname = DB.GetDBString(m_ContinueSkillID, "projectileobject");
                SkillProjectile01 newprojectile;
                GameObject SkillParamobj;
                if (string.IsNullOrEmpty(prefabname))
                {
                    SkillParamobj = new GameObject("projectileobject");
                }
                else
                {
                    SkillParamobj = (GameObject)Instantiate(ARPGObjectManager.GetManager().GetOriginalModel(prefabname));
                }
                SkillParamobj.transform.position = transform.position;
                SkillParamobj.transform.rotation = transform.rotation;
                newprojectile = SkillParamobj.AddComponent<SkillProjectile01>();
                newprojectile.SetParam(CasterCharacter.DB, CasterCharacter, m_ContinueSkillID);
                CasterCharacter.Manager.AddImpact(newprojectile);
            }
        }
    }

    public bool IsHitAvailable(int id)
    {
        // A non-empty TargetList restricts hits to the IDs in it; an empty list allows any
        // character.
        if (IsFinished())
        {
            return false;
        }
        if (TargetList.Count > 0 && !TargetList.Contains(id))
        {
            return false;
        }
        return (this.HitCount < this.MaxHitCount) && !ExceptionIDList.Contains(id);
    }

    public float CalcResist(Character01 _gim)
    {
        // Returns a damage multiplier. With res_fire at 0.3, a fire attack returns 0.7. A value
        // outside the listed cases returns 0.
        switch(AttackResistType)
        {
            case ResistType.none:
                return 1.0f;
            case ResistType.normal:
                return 1.0f - _gim.res_normal;
            case ResistType.fire:
                return 1.0f - _gim.res_fire;
            case ResistType.ice:
                return 1.0f - _gim.res_ice;
            default:
                return 0.0f;
        }
    }

    public void Hit(int id)
    {
        // HitCount rises even for an ID that is already excluded. The blow effect and the
        // exclusion happen only on the first hit of each ID.
        this.HitCount++;
        if (!ExceptionIDList.Contains(id))
        {
            string s = DB.GetDBString(CasterSkill, "bloweffect");
            Character01 gim = CasterCharacter.Manager.GetCharacter(id);
            if(!string.IsNullOrEmpty(s))
            {
                // The blow effect plays at the target's center, offset by its direction. Chain
                // lightning also plays it at the projectile itself.
                AREffect.CreateInstance(s, gim.GetCenterPosition() + gim.GetDirection(), 0, 0);
                if (m_IsChainLightningSkill)
                {
                    AREffect.CreateInstance(s, transform.position, 0, 0);
                }
            }
            ExceptionIDList.Add(id);
        }
        // カウントを進める
        if (m_IsChainLightningSkill)
        {
            // Each hit slows a chain projectile to 20% of its speed.
            m_Speed *= 0.2f;
            // Each projectile below the maximum depth spawns one hop per hit. With a maximum of 3,
            // the hop created at depth 3 spawns no further hop.
            if (m_ChainLightningCountCurrent < m_ChainLightningCountMax)
            {
                Character01 gimLast = CasterCharacter.Manager.GetCharacter(id);
                // The hop starts at the hit character's x and z but at the projectile's own
                // height.
                Vector3 nextpos = new Vector3(gimLast.GetPosition().x, transform.position.y, gimLast.GetPosition().z);
                Transform nextTarget = null;
                int nextTargetID = -1;

                // The near and far values bound the distance band used to search for candidates
                // around nextpos.
                float point_near = DB.GetDBNumber(CasterSkill, "chain_lightning_near");
                float point_far = DB.GetDBNumber(CasterSkill, "chain_lightning_far");
                List<Character01> charalist = new List<Character01>();
                if (projectile_target == ProjectileTarget.enemy)
                {
                    charalist = CasterCharacter.Manager.GetEnemyListFromPosition(CasterID, point_near, point_far, nextpos);
                }
                else if (projectile_target == ProjectileTarget.friend)
                {
                    charalist = CasterCharacter.Manager.GetAllyListFromPosition(CasterID, point_near, point_far, nextpos);
                }

                // リストをランダムに回す
                int rand = (int)(Random.value * charalist.Count * 0.99999f);
                for (int fixi = rand; fixi < rand + charalist.Count; fixi++)
                {
                    int i = fixi % charalist.Count;
                    if (charalist[i].ID != id
                        && CasterCharacter.Manager.IsOpenRoute(transform.position, charalist[i].GetPosition()))
                    {
                        nextTarget = charalist[i].GetTransform();
                        nextTargetID = charalist[i].ID;
                        break;
                    }
                }
                if (null != nextTarget)
                {
                    Vector3 nextDir = (nextTarget.position - transform.position).normalized;
                    // Uses the same yaw formula as Start, aiming the hop at the chosen target.
                    Quaternion qua = Quaternion.Euler(0.0f, 180.0f / Mathf.PI * Mathf.Atan2(nextDir.z, -nextDir.x) - 90.0f, 0.0f);

                    // パラメータをセット、シーンに追加
                    GameObject shotobj = Instantiate(ARPGObjectManager.GetManager().GetOriginalModel(DB.GetDBString(CasterSkill, "projectileobject")), nextpos, qua) as GameObject;
                    SkillProjectile01 shotparam = shotobj.AddComponent<SkillProjectile01>();
                    List<int> ftarget = new List<int>();
                    ftarget.Add(nextTargetID);
                    List<int> fexception = new List<int>();
                    fexception.Add(id);
                    shotparam.SetParam(CasterCharacter.DB, CasterCharacter, CasterSkill, nextTargetID, nextTargetID, ftarget, fexception, m_ChainLightningCountCurrent + 1);
                    CasterCharacter.Manager.AddImpact(shotparam);
                }
                else
                {
                    // With no candidate, the hop gets a random yaw and no target list, so it may
                    // hit anyone except the character just hit.
                    Quaternion qua = Quaternion.Euler(0.0f, Random.value * 360.0f, 0.0f);
                    // パラメータをセット、シーンに追加
                    GameObject shotobj = Instantiate(ARPGObjectManager.GetManager().GetOriginalModel(DB.GetDBString(CasterSkill, "projectileobject")), nextpos, qua) as GameObject;
                    SkillProjectile01 shotparam = shotobj.AddComponent<SkillProjectile01>();
                    List<int> fexception = new List<int>();
                    fexception.Add(id);
                    shotparam.SetParam(CasterCharacter.DB, CasterCharacter, CasterSkill, -1, -1, null, fexception, m_ChainLightningCountCurrent + 1);
                    CasterCharacter.Manager.AddImpact(shotparam);
                }
            }
        }
        // Rolled on every hit. The chained skill spawns at this pose with homing and stuck IDs set
        // to the hit character, but with an empty target list, so its stuck hittarget branch is
        // skipped.
        if (TYPE.none != SkillType)
        {
            if (DB.IsExist(m_ChainSkillID))
            {
                if(m_ChainSkillChance >= Random.value)
                {
                    string prefabname = DB.GetDBString(m_ChainSkillID, "projectileobject");
                    SkillProjectile01 newprojectile;
                    GameObject SkillParamobj;
                    if (string.IsNullOrEmpty(prefabname))
                    {
                        SkillParamobj = new GameObject("projectileobject");
                    }
                    else
                    {
                        SkillParamobj = (GameObject)Instantiate(ARPGObjectManager.GetManager().GetOriginalModel(prefabname));
                    }
                    SkillParamobj.transform.position = transform.position;
                    SkillParamobj.transform.rotation = transform.rotation;
                    newprojectile = SkillParamobj.AddComponent<SkillProjectile01>();
                    newprojectile.SetParam(CasterCharacter.DB, CasterCharacter, m_ChainSkillID, id, id);
                    CasterCharacter.Manager.AddImpact(newprojectile);
                }
            }
        }
    }
}
