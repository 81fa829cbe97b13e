/*
 * Exercises battle rules and skill projectiles. NewBattle builds a fresh scene, database, stage
 * and faction table and wires the stage's walkability into a new ARPGCharacterManager. Tests then
 * create characters by database class, group and two ground coordinates, and advance time with
 * Run. Run steps the player loop, then FixedUpdate, then Update, at 30 frames per second, until a
 * condition holds or the frame budget runs out. Scene finds live objects such as damage numbers or
 * projectiles, and Shot launches a projectile from a caster and registers it with that caster's
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// Jobs 21 and 22: battle rules (ARPGCharacterManager, Character01) and skill projectiles (SkillProjectile01), on the
// first stage's ground with the faction table of a rule, stepped as ARPGProcess01 steps them.
public class BattleTests
{
	/// <summary>
	/// Set again by NewBattle for each test. xUnit makes a new instance of the class for every
	/// test, so these are never shared between tests.
	/// </summary>
	ARDBAccess2 DB;
	TestStageInfo m_Stage;
	TestGameRuleCarrier m_Rule;

	ARPGCharacterManager NewBattle()
	{
		// The scene and party are reset before anything is built, so objects left by an earlier
		// test are not found by the manager.
		Game.NewScene();
		ARPGNetwork.ClearParty();
		DB = ARDBAccess2.CreateDB();
		var camera = new GameObject("camera", typeof(Camera), typeof(AudioSource));
		// The first stage's background object supplies the walkable places that IsOpenPlace and
		// IsOpenRoute consult below.
		m_Stage = ARPGObjectManager.GetManager().GetBGObject("stage01").GetComponent<TestStageInfo>();
		m_Rule = new GameObject("rule").AddComponent<TestGameRuleCarrier>();
		// One frame runs so the camera, stage and rule components have been through the player
		// loop before the manager is built on them.
		Game.Frames(1);
		var manager = new ARPGCharacterManager(DB, null, camera.GetComponent<Camera>());
		manager.ResetFactionTable(m_Rule.FactionTable);
		manager.IsOpenPlace = m_Stage.IsOpenPlace;
		// A route counts as open when both of its ends are open places; nothing between them is
		// checked.
		manager.IsOpenRoute = (a, b) => m_Stage.IsOpenPlace(a) && m_Stage.IsOpenPlace(b);
		// The next gate is always the destination itself, so movement heads straight for it.
		manager.GetPathNextGate = (from, to) => to;
		// Quakes and sounds are accepted and ignored, so the manager can call them without a
		// camera shake or audio.
		manager.AddQuake = amount => { };
		manager.PlaySoundClip = (name, volume) => { };
		manager.PlaySoundClipRandom = (names, volume) => { };
		return manager;
	}

	/// <summary>
	/// Returns true as soon as done holds after a full step, or false once maxFrames steps pass
	/// without it. For example, 300 frames give the condition up to 10 seconds of game time.
	/// </summary>
	static bool Run(ARPGCharacterManager manager, Func<bool> done, int maxFrames)
	{
		for (int it = 0; it < maxFrames; it++)
		{
			PlayerLoop.Frame(1f / 30f);
			manager.FixedUpdate();
			manager.Update();
			// The condition is checked only after a step, so even a condition that already holds
			// costs one frame.
			if (done()) return true;
		}
		return false;
	}

	static List<T> Scene<T>() where T : UnityEngine.Object
	{
		// FindObjectsOfTypeAll also returns inactive objects, so callers filter by name or type
		// themselves.
		return Resources.FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToList();
	}

	static SkillProjectile01 Shot(Character01 caster, int skill, int target = -1)
	{
		var shot = new GameObject("shot").AddComponent<SkillProjectile01>();
		shot.transform.position = caster.GetCenterPosition();
		shot.transform.rotation = Quaternion.Euler(0, caster.GetRotation(), 0);
		// The target is passed for both target arguments; the default of -1 launches without a
		// target.
		shot.SetParam(caster.DB, caster, skill, target, target);
		// Registering with the manager lets its FixedUpdate and Update drive the projectile's hits
		// during Run.
		caster.Manager.AddImpact(shot);
		return shot;
	}

	[Fact]
	public void HeroAndMonsterCloseInStrikeAndTheWeakerDies()
	{
		var manager = NewBattle();
		var hero = manager.Create(30001, 1, 20, 10, 0);
		var slime = manager.Create(50001, 2, 20, 16, 180);

		// The hero and the slime start 6 units apart (z 10 and 16), so the first floating damage
		// number appears only after they have closed in.
		Assert.True(Run(manager, () => Scene<GameObject>().Any(go => go.name.StartsWith("number ")), 300));
		// The 2.1 limit checks that they stopped at striking distance instead of passing through
		// each other.
		Assert.True((hero.GetPosition() - slime.GetPosition()).magnitude < 2.1f);
		var number = Scene<GameObject>().First(go => go.name.StartsWith("number "));
		float y = number.transform.position.y;
		// Plain frames without manager steps are enough to move the number, which shows it rises
		// on its own.
		Game.Frames(3);
		Assert.True(number.transform.position.y > y);

		Assert.True(Run(manager, () => slime.IsDead() || hero.IsDead(), 600));
		Assert.True(slime.IsDead() && !hero.IsDead());
		Assert.True(slime.TimeDead > 0);
		Assert.True(hero.StatusHP < hero.StatusHPMax);
		// The dead slime still counts as an enemy right after dying, matching the short delay seen
		// in FactionsAndSearchesPickTheTargets.
		Assert.Equal(1, manager.GetEnemyCount(hero));
	}

	[Fact]
	public void FactionsAndSearchesPickTheTargets()
	{
		var manager = NewBattle();
		// The faction is set in one direction only: group 1 treats group 3 as an ally, but group 3
		// does not return it, which the next assert checks.
		m_Rule.SetFaction(1, 3, TestGameRuleCarrier.Faction.ALLY);
		manager.ResetFactionTable(m_Rule.FactionTable);
		Assert.True(manager.IsGroupAlly(2, 2) && manager.IsGroupAlly(1, 3) && !manager.IsGroupAlly(3, 1));
		// Group 0 is neither ally nor enemy, not even of itself.
		Assert.True(manager.IsGroupEnemy(1, 2) && !manager.IsGroupEnemy(1, 0) && !manager.IsGroupAlly(0, 0));

		var hero = manager.Create(30001, 1, 20, 10, 0);
		var near = manager.Create(50001, 2, 20, 14, 0);
		var far = manager.Create(50001, 2, 20, 20, 0);
		manager.Create(30002, 3, 21, 10, 0);
		Assert.Null(manager.Create(12345, 2, 0, 0, 0));
		Character01 found;
		float dist;
		Assert.True(manager.GetNearestEnemy(hero, 0, 100, false, out found, out dist));
		Assert.Same(near, found);
		// The hero stands at (20, 10) and near at (20, 14), so the distance is exactly 4.
		Assert.Equal(4f, dist, 3);
		// A 3-unit search range stops short of near's 4 units, so no enemy is found.
		Assert.False(manager.GetNearestEnemy(hero, 0, 3, false, out found, out dist));
		Assert.Equal(2, manager.GetAllyList(hero.ID, 0, 5).Count);

		near.Damage(1000, 0, 0);
		Assert.True(manager.GetNearestEnemy(hero, 0, 100, false, out found, out dist));
		Assert.Same(far, found);
		// The searches already skip the fallen near, but the enemy count still includes it until
		// time passes.
		Assert.Equal(2, manager.GetEnemyCount(hero)); // the fallen count for a second
		Game.Frames(40);
		Assert.Equal(1, manager.GetEnemyCount(hero));

		// from a point: allies of its own group only, not the caster, the ally table's one-way group or the enemy
		var friend = manager.Create(30002, 1, 22, 14, 0);
		// From (20, 14): friend at (22, 14) is 2 away, the group-3 character at (21, 10) is about
		// 4.12 away and the hero is 4 away. Only friend qualifies.
		Assert.Equal(new[] { friend }, manager.GetAllyListFromPosition(hero.ID, 0, 5, new Vector3(20, 0, 14)));
	}

	[Fact]
	public void DamageGoesThroughEvasionDefenceAndResistance()
	{
		var manager = NewBattle();
		// Neutral between the groups keeps the boss from fighting back, so only the attackers'
		// damage changes its HP.
		m_Rule.SetFaction(1, 2, TestGameRuleCarrier.Faction.NEUTRAL); // the boss does not strike back
		manager.ResetFactionTable(m_Rule.FactionTable);
		var boss = manager.Create(50002, 1, 20, 10, 0);
		var potion = manager.Create(51001, 2, 20, 11, 0);

		// a caster without hit rate never hits
		ARPGCharacterManager.InvokeSkill(DB, potion, 40003);
		// Half a second of frames passes with no target, so the boss's HP can only show whether
		// the skill hit.
		Run(manager, () => false, 15);
		Assert.Equal(boss.StatusHPMax, boss.StatusHP);

		// the slime's bite is below the boss's defence: a hit still takes 1
		var slime = manager.Create(50001, 2, 20, 11.5f, 0);
		// The slime starts 1.5 units from the boss and gets up to 10 seconds to land its first
		// hit.
		Assert.True(Run(manager, () => boss.StatusHP < boss.StatusHPMax, 300));
		Assert.Equal(boss.StatusHPMax - 1, boss.StatusHP);

		// Each projectile reports its resistance factor against the slime: 0.5 for one skill and
		// the full 1 for the other.
		Assert.Equal(0.5f, Shot(boss, 40071).CalcResist(slime), 3);
		Assert.Equal(1f, Shot(boss, 40001).CalcResist(slime), 3);
	}

	[Fact]
	public void HealGoesToTheWeakestAlliesUpToTheirMaximum()
	{
		var manager = NewBattle();
		var healer = manager.Create(30002, 1, 20, 10, 0);
		var weakest = manager.Create(30001, 1, 21, 10, 0);
		var weak = manager.Create(30001, 1, 22, 10, 0);
		var hurt = manager.Create(30001, 1, 23, 10, 0);
		// The three damages leave 115, 138 and 207 when the maximum is 230. The asserts show the
		// two weakest gained HP and the least hurt did not.
		weakest.Damage(115, 0, 0);
		weak.Damage(92, 0, 0);
		hurt.Damage(23, 0, 0);

		ARPGCharacterManager.InvokeSkill(DB, healer, 40011);
		Run(manager, () => false, 10);
		Assert.True(weakest.StatusHP > 115 && weak.StatusHP > 138);
		Assert.Equal(207f, hurt.StatusHP);
		// An overlarge heal is capped at the maximum.
		weakest.Heal(1000);
		Assert.Equal(weakest.StatusHPMax, weakest.StatusHP);
	}

	[Fact]
	public void SummonsStopAtTheirLimitAndFollowTheirCaster()
	{
		var manager = NewBattle();
		var hero = manager.Create(30001, 1, 20, 10, 0);
		for (int it = 0; it < 3; it++)
		{
			// Three casts with 20 frames between them produce only two fairies, so the third cast
			// is held back by the summon limit.
			ARPGCharacterManager.InvokeSkill(DB, hero, 40031);
			Run(manager, () => false, 20);
		}
		var fairies = manager.GetCreatedClass(60002);
		Assert.Equal(2, fairies.Count);
		Assert.All(fairies, f => Assert.Equal(1, f.GroupID));

		// The hero is moved 20 units away instantly; five seconds of steps must bring every fairy
		// back within 4 units.
		hero.GetTransform().position = new Vector3(20, 0, 30);
		Run(manager, () => false, 150);
		Assert.All(fairies, f => Assert.True((f.GetPosition() - hero.GetPosition()).magnitude < 4));
	}

	[Fact]
	public void AuraRaisesAlliesInRangeOnce()
	{
		var manager = NewBattle();
		var archer = manager.Create(30002, 1, 20, 10, 0);
		var ally = manager.Create(30001, 1, 22, 10, 0);
		var distant = manager.Create(30001, 1, 30, 10, 0);
		var enemy = manager.Create(51001, 2, 20, 12, 0);
		ARPGCharacterManager.InvokeSkill(DB, archer, 40041);
		// Casting twice in a row gives the same 0.2 and 0.1 bonuses as casting once, because the
		// aura does not stack.
		ARPGCharacterManager.InvokeSkill(DB, archer, 40041);
		Run(manager, () => false, 3);
		var effect = manager.GetCharacterStatusEffect(ally.ID);
		Assert.Equal(0.2f, effect.attackPowerBonus, 3);
		Assert.Equal(0.1f, effect.attackSpeedBonus, 3);
		// The distant ally is 10 units from the archer and the enemy is in another group, so
		// neither gets a bonus.
		Assert.Equal(0f, manager.GetCharacterStatusEffect(distant.ID).attackPowerBonus);
		Assert.Equal(0f, manager.GetCharacterStatusEffect(enemy.ID).attackPowerBonus);
		Assert.False(effect.invincible);

		// a guarding aura keeps its invincibility when a later aura grants none
		DB.AddDB("{\"40042001\":\"Guard\",\"40042009\":\"aura\",\"40042011\":\"belong\",\"40042012\":\"friend\",\"40042013\":\"none\","
			+ "\"40042014\":\"none\",\"40042020\":5,\"40042024\":5,\"40042025\":99,\"40042043\":1}");
		// Both new casters stand 1 unit from distant at x 30. The guard aura comes first and the
		// plain aura second, and invincibility must survive the second.
		ARPGCharacterManager.InvokeSkill(DB, manager.Create(30002, 1, 31, 10, 0), 40042);
		ARPGCharacterManager.InvokeSkill(DB, manager.Create(30002, 1, 29, 10, 0), 40041);
		Run(manager, () => false, 3);
		Assert.True(manager.GetCharacterStatusEffect(distant.ID).invincible);
	}

	[Fact]
	public void HeroesPickUpItemsAndCoaxWhatTheyTouch()
	{
		var manager = NewBattle();
		var hero = manager.Create(30001, 1, 20, 10, 0);
		hero.Damage(100, 0, 0);
		// The potion in group 0 stands 1 unit from the damaged hero and is picked up by touch
		// rather than fought.
		var potion = manager.Create(51001, 0, 21, 10, 0);
		var wolf = manager.Create(52001, 0, 19, 11, 0);

		Assert.True(Run(manager, () => manager.GetCharacter(potion.ID) == null, 60));
		// The pickup takes at least a second of game time.
		Assert.True(Time.time >= 1);
		Run(manager, () => false, 10);
		// After 100 damage the hero has 130 of 230, so more than 130 proves the potion healed.
		Assert.True(hero.StatusHP > 130);

		Assert.True(Run(manager, () => manager.GetCharacter(wolf.ID) == null, 90));
		Assert.True(Time.time >= 2);
		// Touching the wolf removes it and creates exactly one class-60002 character, which joins
		// the hero's group 1.
		var coaxed = manager.GetCreatedClass(60002).Single();
		Assert.Equal(1, coaxed.GroupID);
	}

	[Fact]
	public void CrowdsPushApartButHeroesMayOverlap()
	{
		var manager = NewBattle();
		var a = manager.Create(50001, 2, 20, 20, 0);
		var b = manager.Create(50001, 2, 20.1f, 20, 0);
		var h1 = manager.Create(30001, 1, 10, 10, 0);
		var h2 = manager.Create(30002, 1, 10.1f, 10, 0);
		// A single FixedUpdate is enough for the push, with no Update or player-loop frame.
		manager.FixedUpdate();
		Assert.True((a.GetPosition() - b.GetPosition()).magnitude > 0.1f);
		// The two heroes stay exactly 0.1 apart because heroes are exempt from the push.
		Assert.Equal(0.1f, (h1.GetPosition() - h2.GetPosition()).magnitude, 3);
	}

	[Fact]
	public void ProjectilesFlyHomeAndStopAtTheirHitLimit()
	{
		var manager = NewBattle();
		var archer = manager.Create(30002, 1, 10, 10, 0);
		var arrow = Shot(archer, 40002);
		Game.Frames(1);
		float z = arrow.Position.z;
		Game.Frames(15);
		// The archer faces rotation 0, so the arrow flies along +z and covers 6 units in those 15
		// frames.
		Assert.Equal(z + 6f, arrow.Position.z, 2);

		var target = manager.Create(51001, 2, 16, 10, 0);
		var bolt = Shot(archer, 40061, target.ID);
		Game.Frames(10);
		// The bolt, launched at the target 6 units along x, has turned toward it and stays on the
		// target's line z = 10.
		Assert.True(bolt.Position.x > 13 && Mathf.Abs(bolt.Position.z - 10) < 0.1f);

		// three hits at the most, one a character
		var ogres = Enumerable.Range(0, 4).Select(it => manager.Create(50002, 2, 20, 20, 0)).ToList();
		// Four ogres share one spot, and the flames start 1 unit away from a group-1 caster.
		var flames = Shot(manager.Create(51001, 1, 20, 19, 0), 40072);
		Run(manager, () => false, 3);
		Assert.Equal(3, flames.HitCount);
		// The three hits went to three different ogres, and each one's ID is kept so it cannot be
		// hit again.
		Assert.Equal(3, flames.ExceptionIDList.Distinct().Count());
		Assert.True(flames.IsFinished());
		Assert.False(flames.IsHitAvailable(ogres[0].ID));
	}

	[Fact]
	public void ChainLightningLeapsAndChainedSkillsFollow()
	{
		var manager = NewBattle();
		var archer = manager.Create(30002, 1, 10, 10, 90);
		var first = manager.Create(50002, 2, 14, 10, 0);
		// The second ogre is 4 units from the first, so its damage can only come from the
		// lightning leaping on.
		var second = manager.Create(50002, 2, 14, 14, 0);
		Shot(archer, 40061, first.ID);
		Assert.True(Run(manager, () => second.StatusHP < second.StatusHPMax, 120));
		Assert.True(first.StatusHP < first.StatusHPMax);

		// a fire bolt bursts into flames on its hit and again at its end
		Shot(archer, 40071);
		int flames = 0;
		// Counts class-40072 flames alive at the same moment and keeps the highest count, stopping
		// once two have existed together.
		Run(manager, () => (flames = Math.Max(flames, Scene<SkillProjectile01>().Count(s => s.CasterSkill == 40072))) >= 2, 60);
		Assert.Equal(2, flames);
	}
}
