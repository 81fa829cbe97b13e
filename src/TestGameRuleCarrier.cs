/*
 * Holds a stage's game rule: a 10×10 table of relations between faction groups, a list of timed
 * spawn entries, render settings and stage-linked data. Reset, called from Start, records the
 * start time that GetSpawn subtracts, so each spawn window is measured from when the rule started.
 * CreateWaveInfo groups the spawn entries into waves that WaveInfo can query by time. The static
 * Serialize and Deserialize methods turn the rule object and its direct child trigger, property
 * and pathway carriers into a flat dictionary and back into GameObjects. ConversationData loads
 * dialogue lines from the database and steps through them in order.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml.Serialization;

public class TestGameRuleCarrier : MonoBehaviour {

	/// <summary>
	/// Side length of the square faction table, so the table holds 10 × 10 = 100 entries.
	/// </summary>
	public  const int       FactionGroupCount = 10;
	public string IntegratedStageName = string.Empty;
	public string GameRuleName = string.Empty;
	public string Description = string.Empty;
	/// <summary>
	/// Set by Reset, and subtracted in GetSpawn so that spawn times are relative to the rule's
	/// start.
	/// </summary>
	private float TimeStart;
	
	public bool UseCustomRenderSetting;
	public ARPGRenderSetting m_RenderSetting = new ARPGRenderSetting();
	public TestGameRuleCarrier.SpawnInfo [] m_ListSpawn;
	
	/// <summary>
	/// Flat 100-entry table indexed as a + d * FactionGroupCount.
	/// </summary>
	[SerializeField] [HideInInspector]
	private Faction[]       m_FactionTable = new Faction[100];
	public Faction[] FactionTable {
		get { return m_FactionTable;}
	}
	/// <summary>
	/// Resizes or recreates the table to 100 entries before writing, so a table saved at another
	/// size still accepts writes. For example, a = 3 and d = 2 write slot 23; for a and d in 0..9,
	/// each pair maps to its own slot.
	/// </summary>
	public void SetFaction(int a , int d , Faction _type) {
		if(m_FactionTable == null || m_FactionTable.Length <= 0) {
			m_FactionTable = new Faction[100];
		}
		else if(m_FactionTable.Length != 100)
		{
			System.Array.Resize<Faction>(ref m_FactionTable , 100);
		}

		m_FactionTable[a + d * FactionGroupCount] = _type;
	}
	
	/// <summary>
	/// Uses the same layout and size repair as SetFaction, so even a read can reallocate the table.
	/// </summary>
	public Faction GetFaction(int a , int d) {

		if(m_FactionTable == null || m_FactionTable.Length <= 0) {
			m_FactionTable = new Faction[100];
		}
		else if(m_FactionTable.Length != 100)
		{
			System.Array.Resize<Faction>(ref m_FactionTable , 100);
		}
		
		return m_FactionTable[a + d * FactionGroupCount];
	}
	
	/// <summary>
	/// Asks every spawn entry how many units fall in the window, with both times shifted by
	/// TimeStart. Entries that return null or a zero count are left out of the result.
	/// </summary>
	public List<SpawnItem> GetSpawn( float prev_time , float next_time) {
		
		List<SpawnItem> load = new List<SpawnItem>();
		foreach(var spawn in m_ListSpawn) {
			SpawnItem item = spawn.GetSpawn(prev_time - TimeStart , next_time - TimeStart);
			if(item != null && item.count > 0) {
				load.Add(item);
			}
		}
		return load;
	}
	
	/// <summary>
	/// Groups the spawn entries, in list order, into waves. An entry joins the current wave when it
	/// starts less than 15 after the previous entry. For example, starts 0, 10 and 30 give two
	/// waves, [0, 10] and [30], because 30 ≥ 10 + 15.
	/// </summary>
	public WaveInfo CreateWaveInfo() {
		
		WaveInfo info = new WaveInfo();
		// With no spawn entries, the result has zero waves, and the WaveInfo query methods then
		// have no first item to read.
		if(0 >= m_ListSpawn.Length) {
			return info;
		}
		else {
			WaveInfo.Item item = new WaveInfo.Item();
			item.start = m_ListSpawn[0].TimeToStart;
			item.finish = m_ListSpawn[0].TimeToFinish;
			item.spawntype = m_ListSpawn[0].SpawnType;
			for(int i = 0; i < m_ListSpawn.Length; ++i) {
				// At i == 0, the first entry folds into the item already seeded from it. A wave
				// keeps the latest finish of its entries and the highest type, so BOSS (100)
				// outranks NORMAL (0).
				if(i == 0 || m_ListSpawn[i-1].TimeToStart + 15 > m_ListSpawn[i].TimeToStart) {
					item.finish = Mathf.Max(item.finish , m_ListSpawn[i].TimeToFinish);
					item.spawntype = (TestGameRuleCarrier.SpawnInfo.TYPE) Mathf.Max((int)item.spawntype , (int) m_ListSpawn[i].SpawnType);
				}
				else {
					info.Add(item);
					item = new WaveInfo.Item();
					item.start = m_ListSpawn[i].TimeToStart;
					// A fresh item's finish is 0, so Max gives this entry's finish whenever it is
					// non-negative.
					item.finish = Mathf.Max(item.finish , m_ListSpawn[i].TimeToFinish);
					item.spawntype = (TestGameRuleCarrier.SpawnInfo.TYPE) Mathf.Max((int)item.spawntype , (int) m_ListSpawn[i].SpawnType);
				}
			}
			
			// Adds the last open wave, which the loop never closes.
			info.Add(item);
		}
		
		return info;
	}
	
	/// <summary>
	/// Writes the name, runtime type, world position, Euler rotation and local scale as separate
	/// keys, plus the ARSerialize output under "object". Dictionary.Add throws on a duplicate key,
	/// so each call needs a fresh dictionary.
	/// </summary>
	private static void SerializeObject(Dictionary<string , object> dict , UnityEngine.Object obj , Transform tr) {
		
		dict.Add("name" , obj.name);
		dict.Add("type" , obj.GetType());
		
		dict.Add("px" , tr.position.x);
		dict.Add("py" , tr.position.y);
		dict.Add("pz" , tr.position.z);
		
		dict.Add("rx" , tr.rotation.eulerAngles.x);
		dict.Add("ry" , tr.rotation.eulerAngles.y);
		dict.Add("rz" , tr.rotation.eulerAngles.z);
		
		dict.Add("sx" , tr.localScale.x);
		dict.Add("sy" , tr.localScale.y);
		dict.Add("sz" , tr.localScale.z);
		
		dict.Add("object" , ARSerialize.Serialize(obj));
	}

	/// <summary>
	/// Returns null when the object has no TestGameRuleCarrier. Only direct children are scanned,
	/// and each child can add up to three entries that share one counter under "trigger" keys. For
	/// example, a child with both a trigger and a pathway yields trigger0 and trigger1.
	/// </summary>
	public static Dictionary<string , object> Serialize(GameObject gamerule) {
		TestGameRuleCarrier rule = gamerule.GetComponent<TestGameRuleCarrier>();
		if(null == rule) {
			return null;
		}
		
		Dictionary<string , object> lst = new Dictionary<string, object>();
		Dictionary<string , object> item;
		item = new Dictionary<string, object>();
		SerializeObject(item , rule , rule.transform);
		lst.Add("gamerule" , item);
		
		int count = 0;
		for(int i = 0; i < rule.transform.childCount; ++i) {
			Transform tr = rule.transform.GetChild(i);
			
			TestTriggerCarrier trigger = tr.GetComponent<TestTriggerCarrier>();
			if(null != trigger) {
				item = new Dictionary<string, object>();
				SerializeObject(item , trigger , trigger.transform);
				lst.Add("trigger" + count++ , item);
			}
			
			TestPropertyCarrier prop = tr.GetComponent<TestPropertyCarrier>();
			if(null != prop) {
				item = new Dictionary<string, object>();
				SerializeObject(item , prop , prop.transform);
				lst.Add("trigger" + count++ , item);
			}
			
			TestPathwayCarrier pathway = tr.GetComponent<TestPathwayCarrier>();
			if(null != pathway) {
				item = new Dictionary<string, object>();
				SerializeObject(item , pathway , pathway.transform);
				lst.Add("trigger" + count++ , item);
			}
		}
		// Deserialize reads exactly this many "trigger" keys, numbered from 0.
		lst.Add("trigger_count" , count);
		
		return lst;
	}
	
	/// <summary>
	/// Convert accepts any boxed numeric type, so positions stored as double or long still read
	/// back as float.
	/// </summary>
	private static float ToSingle(object value)
	{
		return System.Convert.ToSingle(value);
	}
	
	/// <summary>
	/// Creates a GameObject with the stored name, adds the component matching the stored type name
	/// and fills it through ARSerialize. An unknown type name destroys the new object and returns
	/// null.
	/// </summary>
	private static GameObject DeserializeObject(Dictionary<string , object> dict) {
		GameObject o = new GameObject((string) dict["name"]);
		Transform tr = o.transform;
		
		object component;
		switch((string) dict["type"]) {
		default:
			Destroy(o);
			return null;
		case "TestGameRuleCarrier":
			TestGameRuleCarrier rule  = o.AddComponent<TestGameRuleCarrier>();
			component = rule;
			ARSerialize.Deserialize(ref component , (Dictionary<string , object>) dict["object"]);
			break;
		case "TestTriggerCarrier":
			TestTriggerCarrier trigger = o.AddComponent<TestTriggerCarrier>();
			component = trigger;
			ARSerialize.Deserialize(ref component , (Dictionary<string , object>) dict["object"]);
			break;
		case "TestPropertyCarrier":
			TestPropertyCarrier prop = o.AddComponent<TestPropertyCarrier>();
			component = prop;
			ARSerialize.Deserialize(ref component , (Dictionary<string , object>) dict["object"]);
			break;
		case "TestPathwayCarrier":
			TestPathwayCarrier pathway = o.AddComponent<TestPathwayCarrier>();
			component = pathway;
			ARSerialize.Deserialize(ref component , (Dictionary<string , object>) dict["object"]);
			break;
		}
		
		// The rotation is rebuilt from Euler angles in X, Y, Z order, which is how
		// Quaternion.Euler applies them.
		tr.position = new Vector3(ToSingle(dict["px"]) , ToSingle(dict["py"]) , ToSingle(dict["pz"]));
		tr.rotation = Quaternion.Euler(ToSingle(dict["rx"]) , ToSingle(dict["ry"]) , ToSingle(dict["rz"]));
		tr.localScale = new Vector3(ToSingle(dict["sx"]) , ToSingle(dict["sy"]) , ToSingle(dict["sz"]));
		
		return o;
	}

	/// <summary>
	/// Rebuilds the rule object, renames it "_gamerule" and reparents each stored child under it.
	/// Setting transform.parent keeps a child's world position and rotation, so the world values
	/// read back stay in place.
	/// </summary>
	public static GameObject Deserialize(Dictionary<string , object> serialized_object) {
		Dictionary<string , object> dict = (Dictionary<string , object>) serialized_object["gamerule"];
		
		GameObject g = DeserializeObject(dict);
		g.name = "_gamerule";
		
		// The unboxing cast requires the count to be stored as a long; a boxed int would not unbox
		// this way.
		int count = (int)((long) serialized_object["trigger_count"]);
		for(int i = 0; i < count; ++i) {
			dict = (Dictionary<string , object>) serialized_object["trigger" + i];
			GameObject child = DeserializeObject(dict);
			child.transform.parent = g.transform;
		}
		
		return g;
	}
		
	/// <summary>
	/// Records the start time and, when no name is set, picks "_gamerule" followed by a number from
	/// 100000 to 999999. It then resizes the table to 100 entries and sets group relations.
	/// </summary>
	public void Reset () {

		TimeStart = Time.time;
		if(0 >= GameRuleName.Length) {
			GameRuleName = "_gamerule" + (100000 + (int) (Random.value * 899999));
		}
		
		int fsize = FactionGroupCount;
		if(m_FactionTable.Length != fsize * fsize){
			System.Array.Resize<Faction>(ref m_FactionTable , fsize * fsize);
		}
		// Each group is an ally of itself, and group 0 is neutral toward every group. At i = 0,
		// the ALLY written to slot (0,0) is then overwritten with NEUTRAL. All other slots keep
		// their values.
		for (int group_a = 0 ; group_a < fsize; ++group_a)
		{
			SetFaction(group_a , group_a , Faction.ALLY);
			SetFaction(group_a , 0 , Faction.NEUTRAL);
			SetFaction(0 , group_a , Faction.NEUTRAL);
		}
	}
	
	
	
	void Start () {
		Reset();
	}

	/// <summary>
	/// ENEMY is 0, so a newly allocated table starts with every pair as enemies.
	/// </summary>
	public enum Faction
	{
		ENEMY = 0,
		NEUTRAL,
		ALLY,
	}
	
	public class SpawnItem {
		public int classid;
		public int pathway;
		public int count;
		public int groupid;
	}
	
	[System.Serializable]
	public class SpawnInfo {
		public float TimeToStart;
		public float Duration;
		public TYPE SpawnType;
		public int	ClassID;
		public float Interval;
		public int Pathway;
		public int GroupID = 2;
		
		public enum TYPE {
			NORMAL = 0,
			/// <summary>
			/// The numeric values matter: CreateWaveInfo keeps the larger one, so BOSS marks a
			/// whole wave.
			/// </summary>
			BOSS = 100,
		}
		
		public float TimeToFinish {
			get{return TimeToStart + Duration;}
		}
		
		/// <summary>
		/// Counts the ticks at TimeToStart + k·Interval that lie in [prev_time, next_time),
		/// computed as ceil of the upper bound minus ceil of the lower bound. With start 0,
		/// interval 2, prev 1 and next 5: l = 1, r = 3, giving 2 units (ticks 2 and 4). Consecutive
		/// windows never count the same tick twice.
		/// </summary>
		public SpawnItem GetSpawn(float prev_time , float next_time) {
			
			if(prev_time >= TimeToStart + Duration) {
				return null;
			}
			if(next_time < TimeToStart) {
				return null;
			}
			
			int l = Mathf.CeilToInt((prev_time - TimeToStart) / Interval);
			int r = Mathf.CeilToInt((next_time - TimeToStart) / Interval);
			
			//r는 오지않음.
			if(r <= l) {
				return null;
			}
			
			int count = r - l;
			{
				// Caps a single call at 1000 units, for example after a very long frame.
				count = Mathf.Clamp(count , 0 , 1000);
			}
			
			if(count > 0) {
				SpawnItem item = new SpawnItem();
				item.classid = ClassID;
				item.groupid = GroupID;
				item.pathway = Pathway;
				item.count = count;
			
				return item;
			}
			
			return null;
		}
	}
	
	/// <summary>
	/// Ordered list of waves. The query methods read item 0, so they need at least one wave.
	/// </summary>
	public class WaveInfo {
		private List<Item> m_ListWave = new List<Item>();
		public WaveInfo() {
		}
		
		public void Add(Item item) {
			m_ListWave.Add(item);
		}
		
		public int Count {
			get{return m_ListWave.Count;}
		}
		
		/// <summary>
		/// Finds the first wave whose start is after timeNow. waveCurrent is the 1-based number of
		/// the running wave, or 0 before the first start. For starts 10, 40 and 70 at time 50, this
		/// gives wave 2, prev 40, next 70. After the last start, both times equal that start and
		/// waveCurrent equals Count. It always returns true.
		/// </summary>
		public bool GetWaveInfo(float timeNow, out int waveCurrent, out float wavePrevStart, out float waveNextStart) {
			wavePrevStart = 0;
			waveNextStart = m_ListWave[0].start;
			waveCurrent = 0;
			if(waveNextStart >= timeNow) {
				return true;
			}
			wavePrevStart = waveNextStart = m_ListWave[m_ListWave.Count - 1].start;
			waveCurrent = m_ListWave.Count;
			
			for(int i = 0;i < m_ListWave.Count - 1; ++i) {
				if(m_ListWave[i+1].start <= timeNow) {
					continue;
				}
				wavePrevStart = m_ListWave[i].start;
				waveNextStart = m_ListWave[i+1].start;
				waveCurrent = i + 1;
				break;
			}
			
			return true;
		}
		
		/// <summary>
		/// Uses the same search as GetWaveInfo but returns the running wave's finish time. Before
		/// the first start, it returns the first wave's finish.
		/// </summary>
		public float GetTimeCurrentWaveFinish(float timeNow) {
			float wavePrevStart = 0;
			float waveNextStart = m_ListWave[0].start;
			
			if(waveNextStart >= timeNow) {
				return m_ListWave[0].finish;
			}
			
			for(int i = 0;i < m_ListWave.Count - 1; ++i) {
				if(m_ListWave[i+1].start <= timeNow) {
					continue;
				}
				wavePrevStart = m_ListWave[i].start;
				waveNextStart = m_ListWave[i+1].start;
				
				return m_ListWave[i].finish;
			}
			
			return m_ListWave[m_ListWave.Count - 1].finish;
		}

		/// <summary>
		/// Returns NORMAL before the first wave starts; otherwise it returns the running wave's
		/// type.
		/// </summary>
		public TestGameRuleCarrier.SpawnInfo.TYPE GetTimeCurrentWaveType(float timeNow) {
			float wavePrevStart = 0;
			float waveNextStart = m_ListWave[0].start;
			
			if(waveNextStart >= timeNow) {
				return TestGameRuleCarrier.SpawnInfo.TYPE.NORMAL;
			}
			
			for(int i = 0;i < m_ListWave.Count - 1; ++i) {
				if(m_ListWave[i+1].start <= timeNow) {
					continue;
				}
				wavePrevStart = m_ListWave[i].start;
				waveNextStart = m_ListWave[i+1].start;
				
				return m_ListWave[i].spawntype;
			}
			
			return m_ListWave[m_ListWave.Count - 1].spawntype;
		}
		
		public class Item {
			public float start;
			public float finish;
			public TestGameRuleCarrier.SpawnInfo.TYPE spawntype;
		}
	};

	[System.Serializable]
	public class ConversationData
	{
		public bool m_NonSkippable = false;
		public int m_ConversationClassID = 0;
		public List<ConversationDetail> m_ConvDetail = new List<ConversationDetail>();
		private int m_ConversationProgress = 0;

		/// <summary>
		/// Reads database values split on ";" as alternating pairs of character id and text, such
		/// as [id0, text0, id1, text1]. The column name adds the current language suffix to "text".
		/// Fewer than two values produce a single placeholder line and a warning. Progress goes
		/// back to the first line.
		/// </summary>
		public void Reset()
		{
			m_ConversationProgress = 0;
			ARDBAccess2 accessor = ARDBAccess2.CreateDB();
			m_ConvDetail.Clear();
			string[] values = accessor.GetDBMultiString(m_ConversationClassID, "text" + SceneLobby03.OptionLanguageSurfix, ";");
			if (values == null || values.Length <= 1)
			{
				ConversationDetail convDetail = new ConversationDetail();
				convDetail.m_CharacterID = 30001;
				convDetail.m_Text = "no text or missing - " + accessor.GetDBString(m_ConversationClassID, "text" + SceneLobby03.OptionLanguageSurfix);
				m_ConvDetail.Add(convDetail);
				Debug.LogWarning("ConversationData : not exist - " + m_ConversationClassID);
			}
			else
			{
				for (int i = 0; i < values.Length; i += 2)
				{
					ConversationDetail convDetail = new ConversationDetail();
					convDetail.m_CharacterID = System.Convert.ToInt32(values[i+0]);
					convDetail.m_Text = values[i+1];
					m_ConvDetail.Add(convDetail);
				}
			}
		}

		/// <summary>
		/// Loads the lines on first use when the list is empty. Returns the current line, or null
		/// once progress has passed the end.
		/// </summary>
		public ConversationDetail GetConversation()
		{
			if (m_ConvDetail == null || m_ConvDetail.Count <= 0)
				Reset();
			if (m_ConversationProgress < m_ConvDetail.Count)
				return m_ConvDetail[m_ConversationProgress];
			return null;
		}

		/// <summary>
		/// Advances one line and reports whether a line remains. Only Reset moves progress back to
		/// the start.
		/// </summary>
		public bool SetNextConversation()
		{
			// number of conversation continue
			++m_ConversationProgress;
			return m_ConversationProgress < m_ConvDetail.Count;
		}
	}

	public class ConversationDetail
	{
		public int 			m_CharacterID;
		public string		m_Text;
	}

	[System.Serializable]
	public class StageConnectedData
	{
		public int CastleMaxHP = 0;
		public int CastleClassID = 0;
		public GameObject Castle = null;
		public string CastleObjectName = null;
	}
	public StageConnectedData m_StageConData;
}
