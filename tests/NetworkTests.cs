using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// Job 20: the network client against the game-server stand-in, each test on an account of its own.
public class NetworkTests
{
	[Fact]
	public void StageResultAdvancesTheCachedAccount()
	{
		Game.NewScene();
		Game.LogIn("network-stage");
		Assert.False(PlayerPrefs.HasKey("PASSWORD_STRING")); // the password stays in memory only
		Assert.Equal("1024", ARPGNetwork.ReadVersion());
		Assert.Equal(111010, ARPGNetwork.StageMaxClassID);
		// The first argument steps the thousands digit: 0 gives 111010, 2 gives 113010 and 3 gives
		// 114010.
		Assert.Equal((111010, 113010, 114010), (ARPGNetwork.GetStageClassID(0, 0, 0), ARPGNetwork.GetStageClassID(2, 0, 0), ARPGNetwork.GetStageClassID(3, 0, 0)));
		Assert.Equal(new List<int> { 30001, 30002 }, ARPGNetwork.GetHeroCharacterList());

		// the rule and the notice as the lobby downloads them
		var rule = new WWW(ARPGNetwork.ServerURL + "json/_gamerule.bin.txt");
		var notice = new WWW(ARPGNetwork.GDHostingURL + "test12_notice_u3.txt");
		Assert.True(Game.Wait(() => rule.isDone && notice.isDone));
		// The rule file arrives compressed, so it is decompressed and read as ASCII before it is
		// parsed as JSON.
		var rules = (Dictionary<string, object>)MiniJSON.Json.Deserialize(Encoding.ASCII.GetString(ARCompression.Decompress(rule.bytes)));
		Assert.True(rules.ContainsKey("111010"));
		Assert.StartsWith("Welcome", notice.text);

		ARPGNetwork.SetPartyHero(new[] { 30001, 30002 });
		ARPGNetwork.SetPartySummon(new[] { 60001 });
		Assert.True(Game.Send(() => ARPGNetwork.SendPacket_ChangeEquip(30001, new List<int> { 70003 })));
		Assert.True(Game.Send(() => ARPGNetwork.SendPacket_NewStage(111010)));
		Assert.Equal(111010, ARPGNetwork.StageNowClassID);

		// a party member the account lacks is refused, and the stage keeps its party
		ARPGNetwork.SwapPartyHero(30003);
		Assert.False(Game.Send(() => ARPGNetwork.SendPacket_NewStage(111010)));
		Assert.Equal("character 30003 is not in this account", ARPGNetwork.LatestPacketMessage);
		ARPGNetwork.SetPartyHero(new[] { 30001, 30002 });

		// full hit points: 290 at level 3, 30 of the armor, 10 of passive 40021
		ARPGNetwork.GetCharacter(30001).hitpoint = 330;
		Assert.True(Game.Send(() => ARPGNetwork.SendPacket_DefeatStage(true)));

		// stage 111010 pays 100 silver and 120 experience: 30002 reaches level 2 (100) and is healed to its new maximum
		Assert.Equal((111020, 111020), (ARPGNetwork.StageMaxClassID, ARPGNetwork.StageNowClassID));
		// 1000 silver at the start plus the stage's 100 gives 1100.
		Assert.Equal(1100, ARPGNetwork.MoneySilver);
		Assert.True(ARPGNetwork.IsQuestCompleted(111010) && ARPGNetwork.IsQuestJustCompleted(111010));
		Assert.Equal(0, ARPGNetwork.GetQuestDifficultyMax(111010));
		// The hero was already at its maximum of 330, so the result leaves it there.
		Assert.Equal(330, ARPGNetwork.GetCharacter(30001).hitpoint);
		Assert.Equal(420, ARPGNetwork.GetCharacter(30001).experience);
		Assert.Equal(2, ARPGNetwork.GetCharacter(30002).level);
		Assert.Equal(190, ARPGNetwork.GetCharacter(30002).hitpoint);
	}

	[Fact]
	public void LobbyPacketsChangeSkillsEquipmentAndInventory()
	{
		Game.NewScene();
		Game.LogIn("network-items");
		var DB = ARDBAccess2.CreateDB();

		// passive 40021 from level 1 by 2 levels costs 1*50 + 2*50; its bonus is 2 attack and 1 defense a level
		Assert.True(Game.Send(() => ARPGNetwork.SendPacket_ChangeSkill(30001, new Dictionary<int, int> { { 40021, 2 } })));
		// 1000 silver less the 150 for two levels gives 850.
		Assert.Equal(850, ARPGNetwork.MoneySilver);
		// Level 1 plus the 2 levels bought gives 3.
		Assert.Equal(3, ARPGNetwork.GetCharacterPassiveSkillLevel(30001, 40021));
		Assert.Equal(new[] { 40011 }, ARPGNetwork.GetCharacterSkill(30001));

		// the buckler goes on in its slot; the sword, already worn, comes off
		Assert.True(Game.Send(() => ARPGNetwork.SendPacket_ChangeEquip(30001, new List<int> { 70002, 70001 })));
		Assert.Equal(70002, ARPGNetwork.GetCharacterEquip(30001, ARPGNetwork.EQUIPMENT.SHEILD));
		Assert.Equal(0, ARPGNetwork.GetCharacterEquip(30001, ARPGNetwork.EQUIPMENT.WEAPON));
		Assert.Equal(6f, ARPGNetwork.GetCharacterEquipAttackPower(DB, 30001));
		Assert.Equal(6f, ARPGNetwork.GetCharacterEquipDefensePower(DB, 30001));
		// The extra levels add 2 attack each, so 6 plus 2 for one level gives 8.
		Assert.Equal(8f, ARPGNetwork.GetCharacterEquipAttackPower(DB, 30001, new Dictionary<int, int> { { 40021, 1 } }));

		Assert.True(Game.Send(() => ARPGNetwork.SendPacket_SellItem(70003, 1)));
		// One of the two left, and it sold for 30: 850 + 30 = 880.
		Assert.Equal(1, ARPGNetwork.GetInventoryItemCount(70003));
		Assert.Equal(880, ARPGNetwork.MoneySilver);
		Assert.True(Game.Send(() => ARPGNetwork.SendPacket_UseInstantItem(77001)));
		// Three of them were held, and using one leaves 2.
		Assert.Equal(2, ARPGNetwork.GetInventoryItemCount(77001));

		// a refused sale: the packet fails with the server's message and nothing changes
		Assert.False(Game.Send(() => ARPGNetwork.SendPacket_SellItem(70003, 5)));
		Assert.Contains("you have 1", ARPGNetwork.LatestPacketMessage);
		Assert.Equal(1, ARPGNetwork.GetInventoryItemCount(70003));
		Assert.Equal(880, ARPGNetwork.MoneySilver);

		// selling the last one takes it out of the inventory
		Assert.True(Game.Send(() => ARPGNetwork.SendPacket_SellItem(70003, 1)));
		Assert.DoesNotContain(70003, ARPGNetwork.InventoryItemList);
	}

	[Fact]
	public void AReplyThatIsNoObjectFailsItsPacketAndLaterPacketsAreSent()
	{
		Game.NewScene();
		Game.LogIn("network-maintenance");
		// a server under maintenance answers each packet with a page, gzipped for the DB
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
		probe.Stop();
		var listener = new HttpListener();
		listener.Prefixes.Add(url);
		listener.Start();
		// As a background thread it cannot keep the test process alive once the test ends.
		new Thread(() =>
		{
			// listener.Stop makes GetContext throw, and that ends the loop and the thread.
			try
			{
				while (true)
				{
					var ctx = listener.GetContext();
					// The request body is the only way to tell the DB download apart, and only
					// that reply is gzipped.
					bool db = new StreamReader(ctx.Request.InputStream).ReadToEnd().Contains("downloadgzipdb");
					byte[] page = db ? EngineToolsTests.Gzip("<html>maintenance</html>") : Encoding.UTF8.GetBytes("<html>maintenance</html>");
					ctx.Response.OutputStream.Write(page, 0, page.Length);
					ctx.Response.Close();
				}
			}
			catch (Exception) { }
		}) { IsBackground = true }.Start();
		// The private server URL is swapped so that every packet reaches the maintenance page.
		typeof(ARPGNetwork).GetField("m_ServerURL", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, url);
		try
		{
			Assert.False(Game.Send(() => ARPGNetwork.SendPacket_Login(SystemInfo.deviceName, "none", string.Empty, string.Empty)));
			Assert.False(Game.Send(ARPGNetwork.SendPacket_DownloadDB));
		}
		finally { listener.Stop(); }
		// The failed packets above must not block these later ones from being sent.
		Assert.True(Game.Send(ARPGNetwork.SendPacket_GameServerURL));
		Assert.True(Game.Send(ARPGNetwork.SendPacket_TestPing));
	}

	[Fact]
	public void PartySlotsKeepTwoOfEachKind()
	{
		Game.NewScene();
		Game.LogIn("network-party");
		ARPGNetwork.SetPartyHero(new[] { 30001 });
		// There are two hero slots. A third hero pushes out the oldest one.
		ARPGNetwork.SwapPartyHero(30002);
		ARPGNetwork.SwapPartyHero(30003);
		Assert.Equal(new[] { 30002, 30003 }, new[] { ARPGNetwork.GetPartyHero(0), ARPGNetwork.GetPartyHero(1) });
		// Swapping in a member who is already there removes them. The unknown 9999 is not added,
		// so slot 1 stays 0.
		ARPGNetwork.SwapPartyHero(30002);
		ARPGNetwork.SwapPartyHero(9999);
		Assert.Equal(30003, ARPGNetwork.GetPartyHero(0));
		Assert.Equal(0, ARPGNetwork.GetPartyHero(1));
		ARPGNetwork.SetPartySummon(new[] { 60001, 60002, 60003 });
		// Only two summons are kept. The list gives heroes and then summons, and empty slots are
		// left out.
		Assert.Equal(new[] { 30003, 60001, 60002 }, ARPGNetwork.GetPartyList());
		Assert.True(ARPGNetwork.IsPartyMember(60002) && !ARPGNetwork.IsPartyMember(30001));

		// skill selection keeps the two latest
		ARPGNetwork.SwapCharacterSkill(30001, 40031);
		ARPGNetwork.SwapCharacterSkill(30001, 40041);
		Assert.Equal(new[] { 40031, 40041 }, ARPGNetwork.GetCharacterSkill(30001));
		// Swapping in a skill that is already selected takes it off.
		ARPGNetwork.SwapCharacterSkill(30001, 40031);
		Assert.Equal(new[] { 40041 }, ARPGNetwork.GetCharacterSkill(30001));
	}
}
