// Stand-in for the game's server behind ARPGNetwork: listens on 127.0.0.1 only, keeps accounts in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace GameServerStandIn;

public class GameServer
{
	const int LevelMax = 30, ExpUnit = 50, SkillLevelCost = 50;
	static readonly string[] SlotTypes = { "weapon", "shield", "armor", "pants", "belt", "ring" };
	static readonly string Here = AppContext.BaseDirectory;

	class Character
	{
		public int classid, experience, exp_previous, level, hitpoint;
		public List<int> skills = new List<int>();
		public SortedDictionary<int, int> passive = new SortedDictionary<int, int>();
		public int[] equip = new int[6];
	}

	class Account
	{
		public SortedDictionary<int, Character> chars = new SortedDictionary<int, Character>();
		public SortedDictionary<int, int> inventory = new SortedDictionary<int, int>();
		public SortedDictionary<int, int> quests = new SortedDictionary<int, int>();
		public List<List<int>> world = new List<List<int>>();
		public List<int> party = new List<int>();
		public int silver, gold, stage_max, stage_now;
	}

	class Refusal : Exception
	{
		public Refusal(string message) : base(message) { }
	}

	readonly HttpListener listener = new HttpListener();
	readonly object gate = new object();
	readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
	readonly GameDb db;
	readonly string dbText;
	readonly string newAccountText;

	public string BaseUrl { get; private set; }
	public string BootstrapUrl { get { return BaseUrl + "gd/"; } }

	GameServer(int port)
	{
		BaseUrl = "http://127.0.0.1:" + port + "/";
		listener.Prefixes.Add(BaseUrl);
		newAccountText = File.ReadAllText(Path.Combine(Here, "newaccount.json"));
		dbText = File.ReadAllText(Path.Combine(Here, "gamedata", "json_db.txt"));
		db = GameDb.Parse(dbText);
	}

	public static GameServer Start(int port = 0)
	{
		for (int attempt = 0; ; attempt++) {
			GameServer server = new GameServer(port != 0 ? port : FreePort());
			try {
				server.listener.Start();
			} catch (HttpListenerException) when (port == 0 && attempt < 5) {
				continue;
			}
			new Thread(server.Loop) { IsBackground = true, Name = "GameServer" }.Start();
			return server;
		}
	}

	public void Stop()
	{
		try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
	}

	static int FreePort()
	{
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	void Loop()
	{
		while (true) {
			HttpListenerContext ctx;
			try { ctx = listener.GetContext(); } catch (Exception) { return; }
			ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
		}
	}

	#region http
	void Serve(HttpListenerContext ctx)
	{
		string method = ctx.Request.HttpMethod;
		string path = ctx.Request.RawUrl.Split('?')[0];
		try {
			if (method == "GET" && path == "/gd/test12releaseu3svraddr.html")
				Send(ctx, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(BaseUrl + "app/;"));
			else if (method == "GET" && path == "/gd/test12_notice_u3.txt")
				SendFile(ctx, Path.Combine(Here, "notice.txt"), "text/plain; charset=utf-8", false);
			else if (method == "GET" && path == "/app/core/json/_gamerule.bin.txt")
				SendFile(ctx, Path.Combine(Here, "gamedata", "_gamerule.txt"), "application/octet-stream", true);
			else if (method == "GET" && Regex.IsMatch(path, @"^/app/images/[A-Za-z0-9_\-]+\.png$"))
				SendFile(ctx, Path.Combine(Here, "images", path.Substring("/app/images/".Length)), "image/png", false);
			else if (method == "POST" && path.StartsWith("/app/core/") && path.EndsWith("/datatransaction00.php")) {
				byte[] body = Transact(ReadForm(ctx.Request), out bool gzipped);
				Send(ctx, 200, gzipped ? "application/octet-stream" : "application/json; charset=utf-8", body);
			}
			else
				Send(ctx, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("not found: " + method + " " + path));
		} catch (Exception e) {
			try { Send(ctx, 500, "application/json; charset=utf-8", Refused("server error: " + e.Message)); } catch (Exception) { }
		}
	}

	static void Send(HttpListenerContext ctx, int status, string type, byte[] body)
	{
		ctx.Response.StatusCode = status;
		ctx.Response.ContentType = type;
		ctx.Response.ContentLength64 = body.Length;
		ctx.Response.OutputStream.Write(body, 0, body.Length);
		ctx.Response.Close();
	}

	static void SendFile(HttpListenerContext ctx, string file, string type, bool gzip)
	{
		if (!File.Exists(file)) {
			Send(ctx, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("missing on the server: " + Path.GetFileName(file)));
			return;
		}
		byte[] bytes = File.ReadAllBytes(file);
		Send(ctx, 200, type, gzip ? Gzip(bytes) : bytes);
	}

	static byte[] Gzip(byte[] bytes)
	{
		using MemoryStream ms = new MemoryStream();
		using (GZipStream gz = new GZipStream(ms, CompressionLevel.Optimal)) gz.Write(bytes, 0, bytes.Length);
		return ms.ToArray();
	}

	// Unity's WWWForm, as the client sends it: application/x-www-form-urlencoded.
	static Dictionary<string, string> ReadForm(HttpListenerRequest req)
	{
		Dictionary<string, string> form = new Dictionary<string, string>();
		using StreamReader reader = new StreamReader(req.InputStream, Encoding.UTF8);
		foreach (string pair in reader.ReadToEnd().Split('&', StringSplitOptions.RemoveEmptyEntries)) {
			int eq = pair.IndexOf('=');
			form[WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
		}
		return form;
	}
	#endregion

	#region actions
	byte[] Transact(Dictionary<string, string> f, out bool gzipped)
	{
		lock (gate) {
			gzipped = Field(f, "action") == "downloadgzipdb";
			if (gzipped) return Gzip(Encoding.UTF8.GetBytes(DownloadDb()));
			try {
				return Encoding.UTF8.GetBytes(Act(f).ToJsonString());
			} catch (Refusal r) {
				return Refused(r.Message);
			}
		}
	}

	static byte[] Refused(string message)
	{
		return Encoding.UTF8.GetBytes(new JsonObject { ["result"] = false, ["message"] = message }.ToJsonString());
	}

	JsonObject Act(Dictionary<string, string> f)
	{
		string action = Field(f, "action");
		switch (action) {
			case "__test_ping": return Ok();
			case "confirm": return Confirm(f);
			case "newstage": return NewStage(f);
			case "defeatstage": return DefeatStage(f);
			case "skillchange": return SkillChange(f);
			case "equipchange": return EquipChange(f);
			case "sellitem": return SellItem(f);
			case "useinstantitem": return UseInstantItem(f);
			default: throw new Refusal("unknown action: " + (action ?? "(none)"));
		}
	}

	string DownloadDb()
	{
		return "{\"result\":true,\"time\":" + Now() + ",\"version\":" + db.Version.GetRawText() + ",\"gamedb\":" + dbText + "}";
	}

	JsonObject Confirm(Dictionary<string, string> f)
	{
		string device = Field(f, "deviceid");
		if (!accounts.TryGetValue(device, out Account a)) {
			a = NewAccount();
			accounts[device] = a;
		}
		JsonObject r = Ok();
		r["gamedata"] = new JsonObject {
			["character_list"] = CharList(a, a.chars.Keys),
			["inventory"] = Inventory(a, a.inventory.Keys),
			["silver"] = a.silver,
			["gold"] = a.gold,
			["stage_max"] = a.stage_max,
			["stage_now"] = a.stage_now,
			["quest_completed"] = Quests(a.quests),
		};
		r["worldstage_list"] = new JsonArray(a.world.Select(row => (JsonNode)Ints(row)).ToArray());
		return r;
	}

	JsonObject NewStage(Dictionary<string, string> f)
	{
		Account a = FindAccount(f);
		int stage = IntField(f, "stage");
		List<int> party = IntList(JsonField(f, "party"));
		if (stage > a.stage_max) throw new Refusal("stage " + stage + " is not open yet (stage_max " + a.stage_max + ")");
		foreach (int id in party) FindCharacter(a, id);
		a.stage_now = stage;
		a.party = party;
		JsonObject r = Ok();
		r["stage_now"] = stage;
		r["stage_now_time_started"] = Now();
		r["character_list"] = CharList(a, party);
		return r;
	}

	JsonObject DefeatStage(Dictionary<string, string> f)
	{
		Account a = FindAccount(f);
		int stage = IntField(f, "stage");
		bool win = IntField(f, "win") != 0;
		if (stage != a.stage_now) throw new Refusal("stage " + stage + " was not started (newstage first)");
		foreach (KeyValuePair<string, JsonNode> kv in JsonField(f, "hitpoint").AsObject()) {
			Character c = a.chars[int.Parse(kv.Key)];
			c.hitpoint = (int)Math.Clamp(Number(kv.Value), 0, HitpointMax(c));
		}
		JsonObject just = new JsonObject();
		if (win) {
			a.silver += (int)db.Number(stage, "reward_silver");
			int exp = (int)db.Number(stage, "reward_exp");
			foreach (int id in a.party) GainExperience(a.chars[id], exp);
			int quest = stage / 10 * 10, difficulty = stage % 10;
			a.quests[quest] = Math.Max(a.quests.GetValueOrDefault(quest, difficulty), difficulty);
			just[quest.ToString()] = difficulty;
			List<int> flat = a.world.SelectMany(row => row).ToList();
			int at = flat.IndexOf(stage);
			if (stage == a.stage_max && at >= 0 && at + 1 < flat.Count) a.stage_max = flat[at + 1];
		}
		a.stage_now = a.stage_max; // the player's progress, as login gives it: the lobby's map and "continue" read it
		JsonObject r = Ok();
		r["silver"] = a.silver;
		r["gold"] = a.gold;
		r["stage_max"] = a.stage_max;
		r["stage_now"] = a.stage_now;
		r["character_list"] = CharList(a, a.party);
		r["quest_completed"] = Quests(a.quests);
		r["quest_justcompleted"] = just;
		r["rewarditem"] = new JsonArray();
		return r;
	}

	JsonObject SkillChange(Dictionary<string, string> f)
	{
		Account a = FindAccount(f);
		Character c = FindCharacter(a, IntField(f, "char_classid"));
		int skill1 = IntField(f, "skill1"), skill2 = IntField(f, "skill2");
		// priced as SceneLobby03.GetSpentMoneyToUpgradePassiveSkill_ForUI prices it
		Dictionary<int, int> add = new Dictionary<int, int>();
		int cost = 0;
		foreach (KeyValuePair<string, JsonNode> kv in JsonField(f, "passive_skills").AsObject()) {
			int skill = int.Parse(kv.Key), levels = (int)Number(kv.Value);
			int now = c.passive.GetValueOrDefault(skill);
			for (int it = 0; it < levels; it++) cost += (now + it) * SkillLevelCost;
			add[skill] = levels;
		}
		if (a.silver < cost) throw new Refusal("not enough silver: the skills cost " + cost + ", you have " + a.silver);
		a.silver -= cost;
		foreach (KeyValuePair<int, int> kv in add) c.passive[kv.Key] = c.passive.GetValueOrDefault(kv.Key) + kv.Value;
		c.skills = new[] { skill1, skill2 }.Where(s => s != 0).ToList();
		JsonObject r = Ok();
		r["silver"] = a.silver;
		r["character_list"] = CharList(a, new[] { c.classid });
		return r;
	}

	JsonObject EquipChange(Dictionary<string, string> f)
	{
		Account a = FindAccount(f);
		Character c = FindCharacter(a, IntField(f, "char_classid"));
		int[] equip = (int[])c.equip.Clone();
		foreach (int item in IntList(JsonField(f, "equiplist_classid"))) {
			int worn = Array.IndexOf(equip, item);
			if (worn >= 0) { equip[worn] = 0; continue; }
			if (a.inventory.GetValueOrDefault(item) <= 0) throw new Refusal("you do not own item " + item);
			if (!db.Ints(item, "equip_class").Contains(c.classid)) throw new Refusal("item " + item + " cannot be worn by " + c.classid);
			int slot = Array.IndexOf(SlotTypes, db.Text(item, "char_type"));
			if (slot < 0) throw new Refusal("item " + item + " is not equipment");
			equip[slot] = item;
		}
		c.equip = equip;
		JsonObject r = Ok();
		r["character_list"] = CharList(a, new[] { c.classid });
		return r;
	}

	JsonObject SellItem(Dictionary<string, string> f)
	{
		Account a = FindAccount(f);
		int item = IntField(f, "sell_classid"), qty = IntField(f, "sell_qty");
		int held = a.inventory.GetValueOrDefault(item);
		if (qty > held) throw new Refusal("cannot sell " + qty + " of item " + item + ": you have " + held);
		SetQuantity(a, item, held - qty);
		a.silver += (int)(db.Number(item, "sell_price") * qty);
		JsonObject r = Ok();
		r["silver"] = a.silver;
		r["inventory"] = Inventory(a, new[] { item });
		r["character_list"] = CharList(a, a.chars.Keys);
		return r;
	}

	JsonObject UseInstantItem(Dictionary<string, string> f)
	{
		Account a = FindAccount(f);
		int item = IntField(f, "instantitem_index");
		int held = a.inventory.GetValueOrDefault(item);
		if (held <= 0) throw new Refusal("you have no item " + item);
		SetQuantity(a, item, held - 1);
		JsonObject r = Ok();
		r["inventory"] = Inventory(a, new[] { item });
		return r;
	}
	#endregion

	#region state
	Account NewAccount()
	{
		JsonObject src = JsonNode.Parse(newAccountText).AsObject();
		Account a = new Account();
		foreach (KeyValuePair<string, JsonNode> kv in src["character_list"].AsObject()) {
			JsonObject o = kv.Value.AsObject();
			Character c = new Character {
				classid = (int)Number(o["classid"]),
				level = Math.Max(1, (int)Number(o["level"])),
				experience = (int)Number(o["experience"]),
				skills = IntList(o["skill_selected"]),
			};
			c.exp_previous = c.experience;
			foreach (KeyValuePair<string, JsonNode> p in o["passive_skill_level"]?.AsObject() ?? new JsonObject())
				c.passive[int.Parse(p.Key)] = (int)Number(p.Value);
			List<int> equip = IntList(o["equip_selected"]);
			for (int i = 0; i < Math.Min(6, equip.Count); i++) c.equip[i] = equip[i];
			c.hitpoint = HitpointMax(c);
			a.chars[c.classid] = c;
		}
		foreach (KeyValuePair<string, JsonNode> kv in src["inventory"].AsObject())
			if ((int)Number(kv.Value) > 0) a.inventory[int.Parse(kv.Key)] = (int)Number(kv.Value);
		foreach (KeyValuePair<string, JsonNode> kv in src["quest_completed"]?.AsObject() ?? new JsonObject())
			a.quests[int.Parse(kv.Key)] = (int)Number(kv.Value);
		foreach (JsonNode row in src["worldstage_list"].AsArray()) a.world.Add(IntList(row));
		a.silver = (int)Number(src["silver"]);
		a.gold = (int)Number(src["gold"]);
		a.stage_max = (int)Number(src["stage_max"]);
		a.stage_now = (int)Number(src["stage_now"]);
		return a;
	}

	Account FindAccount(Dictionary<string, string> f)
	{
		if (!accounts.TryGetValue(Field(f, "deviceid"), out Account a))
			throw new Refusal("unknown account: log in (confirm) first");
		return a;
	}

	static Character FindCharacter(Account a, int classid)
	{
		if (!a.chars.TryGetValue(classid, out Character c)) throw new Refusal("character " + classid + " is not in this account");
		return c;
	}

	// Leaving the inventory; an item no longer owned is taken off whoever wears it.
	static void SetQuantity(Account a, int item, int qty)
	{
		if (qty > 0) {
			a.inventory[item] = qty;
			return;
		}
		a.inventory.Remove(item);
		foreach (Character c in a.chars.Values)
			for (int i = 0; i < c.equip.Length; i++)
				if (c.equip[i] == item) c.equip[i] = 0;
	}

	// The curve: reaching level L takes ExpUnit*L*(L-1) experience in all.
	static int ExpForLevel(int level)
	{
		return ExpUnit * level * (level - 1);
	}

	// with the worn items' and passive skills' hit points, as ARPGNetwork.GetCharacterEquipHitpoint adds them
	int HitpointMax(Character c)
	{
		double bonus = c.equip.Where(item => item > 0).Sum(item => db.Number(item, "base_hp"))
			+ db.Ints(c.classid, "passive_skill").Sum(skill => c.passive.GetValueOrDefault(skill) * db.Number(skill, "effect_hpbonus"));
		return (int)(db.Number(c.classid, "base_hp") + db.Number(c.classid, "level_hp") * c.level + bonus);
	}

	void GainExperience(Character c, int exp)
	{
		c.exp_previous = c.experience;
		c.experience = Math.Min(c.experience + Math.Max(0, exp), ExpForLevel(LevelMax));
		bool up = false;
		while (c.level < LevelMax && c.experience >= ExpForLevel(c.level + 1)) {
			c.level++;
			up = true;
		}
		if (up) c.hitpoint = HitpointMax(c);
	}
	#endregion

	#region answers
	static JsonObject Ok()
	{
		return new JsonObject { ["result"] = true, ["time"] = Now() };
	}

	static long Now()
	{
		return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
	}

	JsonObject CharList(Account a, IEnumerable<int> ids)
	{
		JsonObject list = new JsonObject();
		foreach (int id in ids) {
			Character c = a.chars[id];
			JsonObject passive = new JsonObject();
			foreach (KeyValuePair<int, int> kv in c.passive) passive[kv.Key.ToString()] = kv.Value;
			list[id.ToString()] = new JsonObject {
				["classid"] = c.classid,
				["experience"] = c.experience,
				["exp_previous"] = c.exp_previous,
				["exp_present_level"] = ExpForLevel(c.level),
				["exp_next_level"] = ExpForLevel(c.level + 1),
				["experience_max"] = ExpForLevel(LevelMax),
				["expcurve"] = ExpUnit,
				["level"] = c.level,
				["level_max"] = LevelMax,
				["hitpoint"] = c.hitpoint,
				["hitpoint_max"] = HitpointMax(c),
				["skill_selected"] = Ints(c.skills),
				["passive_skill_level"] = passive,
				["equip_selected"] = Ints(c.equip),
			};
		}
		return list;
	}

	static JsonObject Inventory(Account a, IEnumerable<int> ids)
	{
		JsonObject inv = new JsonObject();
		foreach (int id in ids) inv[id.ToString()] = a.inventory.GetValueOrDefault(id);
		return inv;
	}

	static JsonObject Quests(SortedDictionary<int, int> quests)
	{
		JsonObject o = new JsonObject();
		foreach (KeyValuePair<int, int> kv in quests) o[kv.Key.ToString()] = kv.Value;
		return o;
	}

	static JsonArray Ints(IEnumerable<int> values)
	{
		return new JsonArray(values.Select(v => (JsonNode)v).ToArray());
	}
	#endregion

	#region fields
	static string Field(Dictionary<string, string> f, string name)
	{
		return f.TryGetValue(name, out string s) ? s : null;
	}

	static int IntField(Dictionary<string, string> f, string name)
	{
		return int.Parse(Field(f, name), CultureInfo.InvariantCulture);
	}

	static JsonNode JsonField(Dictionary<string, string> f, string name)
	{
		return JsonNode.Parse(Field(f, name));
	}

	static List<int> IntList(JsonNode node)
	{
		return node.AsArray().Select(n => (int)Number(n)).ToList();
	}

	static double Number(JsonNode node)
	{
		return node.GetValue<double>();
	}
	#endregion
}

public static class Program
{
	public static void Main(string[] args)
	{
		int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 0;
		GameServer server = GameServer.Start(port);
		Console.WriteLine("BaseUrl " + server.BaseUrl);
		Console.WriteLine("BootstrapUrl " + server.BootstrapUrl);
		ManualResetEventSlim done = new ManualResetEventSlim();
		Console.CancelKeyPress += (sender, e) => { e.Cancel = true; done.Set(); };
		new Thread(() => { while (Console.In.ReadLine() != null) { } done.Set(); }) { IsBackground = true }.Start();
		done.Wait();
		server.Stop();
	}
}
