/*
 * Queues form-based HTTP requests to a game server one at a time and caches the player state that
 * comes back in static fields. Each SendPacket method builds a request and a response callback,
 * and PushPacket appends it to m_ListPacket. PushPacket starts the FlushPacket coroutine on the
 * object from GetManager if it is not already running. FlushPacket sends the head packet, shows
 * progress through LatestPacketMessage and runs the callback. A callback parses the JSON, records
 * the server message, stops on a false result, then merges data through UpdateGameData and reloads
 * the party. The party, stat-total and quest lookups read those caches, and the chosen party is
 * kept in PlayerPrefs.
 */
using UnityEngine;
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
/// <summary>
/// Every field is static. The instance exists to host the FlushPacket coroutine, to run Update for
/// the FPS counter, and to load the party in Awake.
/// </summary>
public class ARPGNetwork : MonoBehaviour
{
	/// <summary>
	/// Finds the scene object named "ARPGNetwork" and returns its component. If the object exists
	/// without the component, it is destroyed and replaced. The new object is marked
	/// DontDestroyOnLoad so a running request queue survives scene changes.
	/// </summary>
	public static ARPGNetwork GetManager()
	{
		GameObject managerobj = GameObject.Find("ARPGNetwork");
		ARPGNetwork manager=null;
		if(managerobj!=null)
		{
			manager = managerobj.GetComponent<ARPGNetwork>();
		}
		
		if(managerobj!=null&&manager!=null)
		{
			return manager;
		}
		
		if(managerobj!=null)
		{
			Destroy(managerobj);
		}

		managerobj = new GameObject("ARPGNetwork");
		manager = managerobj.AddComponent<ARPGNetwork>();
		DontDestroyOnLoad(managerobj);
		
		return manager;
	}
	/// <summary>
	/// Slot indexes for CCharacterData.equip_selected, WEAPON=0 through RING=5. MAXCOUNT (6) is the
	/// slot count and only sizes that list.
	/// </summary>
	public enum EQUIPMENT
	{
		WEAPON=0,SHEILD,ARMOR,PANTS,BELT,RING,MAXCOUNT,
	};
	/// <summary>
	/// Returns its argument unchanged, so the id stored by UUID is the Unity device identifier
	/// itself.
	/// </summary>
	static string TakeUUIDKeyChain(string alternative_UUID)
	{
		return alternative_UUID;
	}
	public static string UUID
	{
		get
		{
			string keyid = "##test12_uuid";
			
			// After the first read the id comes from PlayerPrefs, so later reads return the same
			// string even if SystemInfo reports a different one.
			if(PlayerPrefs.HasKey(keyid))
			{
				return PlayerPrefs.GetString(keyid);
			}
			
			string uuid_id = TakeUUIDKeyChain(SystemInfo.deviceUniqueIdentifier);
			PlayerPrefs.SetString(keyid, uuid_id);
			return uuid_id;
		}
	}
	
	// caching fields
	static float m_FPSLatestValue=0.0f;
	/// <summary>
	/// Frame counter and elapsed time for the current FPS window. Update fills them and resets both
	/// when the window closes.
	/// </summary>
	static int m_FPSSumCount=0;
	static float m_FPSElaspedTime=0.0f;
	public static float FPS { get { return m_FPSLatestValue; }	}
	
	// server url
	static string m_GDHostingURL=Environment.GetEnvironmentVariable("ARPG_GDHOSTING_URL") ?? "https://googledrive.com/host/GDRIVE_FOLDER_ID_PLACEHOLDER/";
	/// <summary>
	/// These three defaults stay in use until a SendPacket_GameServerURL response replaces them
	/// from the hosted address list.
	/// </summary>
	static string m_ServerURL="https://gameserver.example/app/mh2u3/core/";
	static string m_ServerImageURL="https://gameserver.example/app/mh2u3/images/";
	static string m_ServerPatchURL="https://gameserver.example/app/mh2u3/patch/";
	/// <summary>
	/// Returns the built-in address even after m_ServerURL has been replaced.
	/// </summary>
	public static string DefaultServerURL { get { return "https://gameserver.example/app/mh2u3/core/"; } }
	public static string GDHostingURL { get { return m_GDHostingURL; } }
	public static string ServerURL { get { return m_ServerURL; } }
	public static string ServerImageURL { get { return m_ServerImageURL; } }
	public static string ServerPatchURL { get { return m_ServerPatchURL; } }
	// serialized data
	static string m_szAccount=null;
	/// <summary>
	/// The setter also stores the account in PlayerPrefs, so it persists across runs. Password
	/// below does not.
	/// </summary>
	public static string Account
	{
		get { return m_szAccount; }
		private set
		{
			m_szAccount=value;
			PlayerPrefs.SetString("ACCOUNT_STRING",value);
		}
	}
	static string m_szPassword=null;
	/// <summary>
	/// The setter keeps the password in memory only and deletes any PlayerPrefs entry under
	/// "PASSWORD_STRING".
	/// </summary>
	public static string Password
	{
		get { return m_szPassword; }
		private set
		{
			m_szPassword=value;
			PlayerPrefs.DeleteKey("PASSWORD_STRING");
		}
	}
	// game data
	public static List<List<int>> WorldStageList=new List<List<int>>();
	/// <summary>
	/// The party is held twice. These lists are what the Set and Swap methods edit, and the arrays
	/// below are snapshots taken by RefreshPartyInfo. The GetParty getters read only the arrays.
	/// </summary>
	static List<int> m_HeroPartyList=new List<int>();
	static List<int> m_SummonPartyList=new List<int>();
	static List<int> m_StagePartyList=new List<int>();
	/// <summary>
	/// These stay null until RefreshPartyInfo first runs. LoadPartyInfo always reaches a
	/// RefreshPartyInfo call, and Awake calls LoadPartyInfo.
	/// </summary>
	static int[] m_HeroPartyArray=null;
	static int[] m_SummonPartyArray=null;
	static int[] m_StagePartyArray=null;
	/// <summary>
	/// Character cache keyed by classid. UpdateCharacterList rebuilds m_ListHero and m_ListSummon
	/// from it, split at classid 60000.
	/// </summary>
	static Dictionary<int,CCharacterData> m_HashCharacter=new Dictionary<int, CCharacterData>();
	static List<int> m_ListHero=new List<int>();
	static List<int> m_ListSummon=new List<int>();
	/// <summary>
	/// Item classid to quantity. m_ListInventory holds the same keys, sorted ascending, and is
	/// rebuilt after each merge.
	/// </summary>
	static Dictionary<int,int> m_HashInventory=new Dictionary<int, int>();
	static List<int> m_ListInventory=new List<int>();
	static List<int> m_ListRewardItem=new List<int>();
	/// <summary>
	/// Stage classid to the highest difficulty cleared. The just-completed map holds only what the
	/// latest response reported.
	/// </summary>
	static Dictionary<int,int> m_HashQuestCompleted=new Dictionary<int, int>();
	static Dictionary<int,int> m_HashQuestJustCompleted=new Dictionary<int,int>();
	/// <summary>
	/// Local ARUtil.Seconds minus server time, taken from each successful response. Adding it to a
	/// server timestamp gives local time: local 1000 and server 400 give a lag of 600, so a server
	/// stamp of 390 becomes 990.
	/// </summary>
	static float ServerTimeLag { get; set; }
	public static int MoneyGold=0;
	public static int MoneySilver=0;
	public static float TimeLastestBattle { get ; private set; }
	public static int StageNowClassID { get; private set; }
	public static int StageMaxClassID { get; private set; }
	public static int StageToContinueClassID { get; private set; }
	public static bool StageIsRaid { get; private set; }
	public static string StageRaidOwner { get; private set; }
	public static float StageTimeStarted { get; private set; }
	/// <summary>
	/// Builds a new array on every read, heroes first and then summons.
	/// </summary>
	public static int[] StagePartyList { get { return m_StagePartyList.ToArray(); } }
	/// <summary>
	/// Returns the cached list itself, so callers see later refreshes and any change they make
	/// alters the cache.
	/// </summary>
	public static List<int> InventoryItemList { get { return m_ListInventory; } }
	public static List<int> LatestRewardItem { get { return m_ListRewardItem; } }
	/// <summary>
	/// Drops any text before the first '{' so a prefixed reply still parses. For example,
	/// "ok{\"a\":1}" becomes "{\"a\":1}", and text with no brace gives an empty string.
	/// </summary>
	static string GetJSONString(string text)
	{
		int findjson=text.IndexOf("{");
		return findjson>=0 ? text.Substring(findjson) : string.Empty;
	}
	/// <summary>
	/// Fetches a plain text file from the hosting URL as a GET with no form and splits it on ';'.
	/// Only the first entry is used as the base for the core, images and patch URLs. Packets queued
	/// before this response is handled keep the URL they were built with.
	/// </summary>
	public static void SendPacket_GameServerURL()
	{
		Func<string,byte[],bool> func=delegate( string result_str, byte[] result_byte )
		{
			string[] serverAddressList=ARDBAccess2.ParseMultiString(result_str,";");
			m_ServerURL=serverAddressList[0]+"core/";
			m_ServerImageURL=serverAddressList[0]+"images/";
			m_ServerPatchURL=serverAddressList[0]+"patch/";
			return true;
		};
		PushPacket("gameserverurl","Connecting to server...",null,func,GDHostingURL+"test12releaseu3svraddr.html");
	}
	public static void SendPacket_TestPing()
	{
		WWWForm parameter=new WWWForm();
		parameter.AddField("action","__test_ping");
		
		Func<string,byte[],bool> func=delegate( string result_str, byte[] result_byte )
		{
			// The response body is ignored. Reaching this callback counts as success, and the
			// progress text is cleared.
			LatestPacketMessage=string.Empty;
			return true;
		};
		PushPacket("__test_ping","...",parameter,func);
	}
	public static void SendPacket_DownloadDB()
	{
		// The cached DB is loaded first so that the version sent with the request is the one held
		// locally.
		ARDBAccess2 DB=ARDBAccess2.CreateDB();
		// use offline cache first
		if(PlayerPrefs.HasKey("GAMEDB"))
		{
			DB.Clear();
			DB.AddDBFromServer(PlayerPrefs.GetString("GAMEDB"));
		}
		// request from server DB
		WWWForm parameter=new WWWForm();
		parameter.AddField("action","downloadgzipdb");
		parameter.AddField("dbversion",DB.Version);
		parameter.AddField("appversion",ReadVersion());
		
		Func<string,byte[],bool> func=delegate( string result_str, byte[] result_byte )
		{
			// The response bytes are decompressed before parsing. Encoding.Default is the
			// platform's default encoding.
			byte[] decompressed=ARCompression.Decompress(result_byte);
			string decompress_str=Encoding.Default.GetString(decompressed);
			Dictionary<string,object> result=(Dictionary<string,object>)MiniJSON.Json.Deserialize(GetJSONString(decompress_str));
			if(result!=null&&result.ContainsKey("message"))
			{
				LatestPacketMessage=(string)result["message"];
			}
			// A reply without a "result" key throws KeyNotFoundException here, and FlushPacket
			// records that as a failed packet. On false, the cached DB and PlayerPrefs copy are
			// left as they were.
			if(result==null||result[ "result" ].Equals(false))
			{
				return false;
			}
			// The full decompressed text, not just the "gamedb" part, is loaded and cached. A
			// reply that omits "gamedb" keeps the current DB.
			if(result!=null&&result.ContainsKey( "gamedb" ))
			{
				DB.Clear();
				DB.AddDBFromServer(decompress_str);
				
				PlayerPrefs.SetString("GAMEDB",decompress_str);
			}
			return true;
		};
		PushPacket("downloaddb","Checking DB",parameter,func);
	}
	public static void SendPacket_Login( string acc, string pw, string lvl_responseData, string lvl_signature )
	{
		// Credentials are set before the form is built because the fields read them back through
		// the properties.
		Account=acc;
		Password=pw;
		
		// sending UUID
		WWWForm parameter=new WWWForm();
		parameter.AddField("action","confirm");
		parameter.AddField("username",Account);
		parameter.AddField("password",Password);
		parameter.AddField("deviceid",UUID);
		parameter.AddField("apkhash",RichTailService.apk_hash);
		parameter.AddField("lvl_responsedata",lvl_responseData);
		parameter.AddField("lvl_signature",lvl_signature);
		
		Func<string,byte[],bool> func=delegate( string result_str, byte[] result_byte )
		{
			Dictionary<string,object> result=(Dictionary<string,object>)MiniJSON.Json.Deserialize(GetJSONString(result_str));
			if(result.ContainsKey("message"))
			{
				LatestPacketMessage=(string)result["message"];
			}
			if(result[ "result" ].Equals(false))
			{
				return false;
			}
			
			// Login reads game state from the nested "gamedata" object and the world list from the
			// top level. The other actions pass the whole reply to UpdateGameData.
			ServerTimeLag=ARUtil.Seconds-Convert.ToSingle(result["time"]);
			UpdateGameData((Dictionary<string,object>)result["gamedata"]);
			UpdateWorldStageList((List<object>)result["worldstage_list"]);
			// After login the current stage starts at the furthest stage reached.
			StageNowClassID=StageMaxClassID;
			
			// The saved party is loaded first. If it is empty, it is seeded from every owned
			// summon and hero. Each Set call saves to PlayerPrefs, and the second LoadPartyInfo
			// reads that saved JSON back. RefreshPartyInfo trims each group to two.
			LoadPartyInfo();
			if(m_HeroPartyList.Count<=0&&m_SummonPartyList.Count<=0)
			{
				SetPartySummon(m_ListSummon.ToArray());
			}
			if(m_HeroPartyList.Count<=0)
			{
				SetPartyHero(m_ListHero.ToArray());
			}
			LoadPartyInfo();
			
			return true;
		};
		PushPacket("login","Connecting to server...",parameter,func);
	}
	public static void SendPacket_NewStage( int stage_id )
	{
		WWWForm parameter=new WWWForm();
		parameter.AddField("action","newstage");
		parameter.AddField("username",Account);
		parameter.AddField("password",Password);
		parameter.AddField("deviceid",UUID);
		parameter.AddField("apkhash",RichTailService.apk_hash);
		parameter.AddField("stage",stage_id);
		// Sends the current stage party as a JSON array of classids, heroes first.
		parameter.AddField("party",MiniJSON.Json.Serialize(StagePartyList));
		
		Func<string,byte[],bool> func=delegate( string result_str, byte[] result_byte )
		{
			Dictionary<string,object> result=(Dictionary<string,object>)MiniJSON.Json.Deserialize(GetJSONString(result_str));
			if(result.ContainsKey("message"))
			{
				LatestPacketMessage=(string)result["message"];
			}
			if(result[ "result" ].Equals(false))
			{
				return false;
			}
			
			ServerTimeLag=ARUtil.Seconds-Convert.ToSingle(result["time"]);
			
			// network manager caching
			UpdateGameData(result);
			LoadPartyInfo();
			
			return true;
		};
		PushPacket("newstage","...",parameter,func);
	}
	public static void SendPacket_DefeatStage( bool win )
	{
		// current client hitpoint data
		Dictionary<int,int> hitpoint=new Dictionary<int, int>();
		foreach(int classid in StagePartyList)
		{
			CCharacterData character=GetCharacter(classid);
			if(character!=null)
			{
				hitpoint.Add(classid,character.hitpoint);
			}
		}
		WWWForm parameter=new WWWForm();
		parameter.AddField("action","defeatstage");
		parameter.AddField("username",Account);
		parameter.AddField("password",Password);
		parameter.AddField("deviceid",UUID);
		parameter.AddField("apkhash",RichTailService.apk_hash);
		// Reports the stage set by the last login or stage response, not a value passed in. The
		// win flag is sent as 1 or 0.
		parameter.AddField("stage",StageNowClassID);
		parameter.AddField("win",win ? 1 : 0);
		parameter.AddField("hitpoint",MiniJSON.Json.Serialize(hitpoint));

		Func<string,byte[],bool> func=delegate( string result_str, byte[] result_byte )
		{
			Dictionary<string,object> result=(Dictionary<string,object>)MiniJSON.Json.Deserialize(GetJSONString(result_str));
			if(result.ContainsKey("message"))
			{
				LatestPacketMessage=(string)result["message"];
			}
			if(result[ "result" ].Equals(false))
			{
				return false;
			}
			
			ServerTimeLag=ARUtil.Seconds-Convert.ToSingle(result["time"]);
			// network manager caching
			UpdateGameData(result);
			LoadPartyInfo();
			
			return true;
		};
		PushPacket("defeatstage","...",parameter,func);
	}
	public static void SendPacket_ChangeSkill( int classid, Dictionary<int, int> passive_skills )
	{
		// Sends the character's first two selected skills, with 0 for an empty slot. For example,
		// a selection of [501] sends skill1=501 and skill2=0.
		int[] skill_list=GetCharacterSkill(classid);
		
		WWWForm parameter=new WWWForm();
		parameter.AddField("action","skillchange");
		parameter.AddField("username",Account);
		parameter.AddField("password",Password);
		parameter.AddField("deviceid",UUID);
		parameter.AddField("char_classid",classid);
		parameter.AddField("skill1",(skill_list.Length>0) ? skill_list[0] : 0);
		parameter.AddField("skill2",(skill_list.Length>1) ? skill_list[1] : 0);
		parameter.AddField("passive_skills",MiniJSON.Json.Serialize(passive_skills));
		
		Func<string,byte[],bool> func=delegate( string result_str, byte[] result_byte )
		{
			Dictionary<string,object> result=(Dictionary<string,object>)MiniJSON.Json.Deserialize(GetJSONString(result_str));
			if(result.ContainsKey("message"))
			{
				LatestPacketMessage=(string)result["message"];
			}
			if(result[ "result" ].Equals(false))
			{
				return false;
			}
			
			ServerTimeLag=ARUtil.Seconds-Convert.ToSingle(result["time"]);
			// network manager caching
			UpdateGameData(result);
			LoadPartyInfo();
			
			return true;
		};
		PushPacket("skillchange","...",parameter,func);
	}
	public static void SendPacket_ChangeEquip( int classid, List<int> equiplist_classid ) 
	{
		WWWForm parameter=new WWWForm();
		parameter.AddField("action","equipchange");
		parameter.AddField("username",Account);
		parameter.AddField("password",Password);
		parameter.AddField("deviceid",UUID);
		parameter.AddField("char_classid",classid);
		// The equipment classids are sent as one JSON array, in the order the caller gives.
		parameter.AddField("equiplist_classid",MiniJSON.Json.Serialize(equiplist_classid));
		
		Func<string,byte[],bool> func=delegate( string result_str, byte[] result_byte )
		{
			Dictionary<string,object> result=(Dictionary<string,object>)MiniJSON.Json.Deserialize(GetJSONString(result_str));
			if(result.ContainsKey("message"))
			{
				LatestPacketMessage=(string)result["message"];
			}
			if(result[ "result" ].Equals(false))
			{
				return false;
			}
			
			ServerTimeLag=ARUtil.Seconds-Convert.ToSingle(result["time"]);
			// network manager caching
			UpdateGameData(result);
			LoadPartyInfo();
			
			return true;
		};
		PushPacket("equipchange","...",parameter,func);
	}
	public static void SendPacket_SellItem( int sell_classid, int qty )
	{
		WWWForm parameter=new WWWForm();
		parameter.AddField("action","sellitem");
		parameter.AddField("username",Account);
		parameter.AddField("password",Password);
		parameter.AddField("deviceid",UUID);
		parameter.AddField("sell_classid",sell_classid);
		parameter.AddField("sell_qty",qty);

		Func<string,byte[],bool> func=delegate( string result_str, byte[] result_byte )
		{
			Dictionary<string,object> result=(Dictionary<string,object>)MiniJSON.Json.Deserialize(GetJSONString(result_str));
			if(result.ContainsKey("message"))
			{
				LatestPacketMessage=(string)result["message"];
			}
			if(result[ "result" ].Equals(false))
			{
				return false;
			}

			ServerTimeLag=ARUtil.Seconds-Convert.ToSingle(result["time"]);
			// network manager caching
			UpdateGameData(result);
			LoadPartyInfo();
			
			return true;
		};
		PushPacket("sellitem","...",parameter,func);
	}
	public static void SendPacket_UseInstantItem( int item_index )
	{
		WWWForm parameter=new WWWForm();
		parameter.AddField("action","useinstantitem");
		parameter.AddField("username",Account);
		parameter.AddField("password",Password);
		parameter.AddField("deviceid",UUID);
		parameter.AddField("instantitem_index",item_index);

		Func<string,byte[],bool> func=delegate( string result_str, byte[] result_byte )
		{
			Dictionary<string,object> result=(Dictionary<string,object>)MiniJSON.Json.Deserialize(GetJSONString(result_str));
			if(result.ContainsKey("message"))
			{
				LatestPacketMessage=(string)result["message"];
			}
			if(result[ "result" ].Equals(false))
			{
				return false;
			}

			ServerTimeLag=ARUtil.Seconds-Convert.ToSingle(result["time"]);
			// network manager caching
			UpdateGameData(result);
			LoadPartyInfo();
			
			return true;
		};
		PushPacket("useinstantitem","...",parameter,func);
	}

	#region packet
	/// <summary>
	/// One queued request. url is fixed when the packet is built, defaulting to the core server URL
	/// plus the transaction script. retry_count counts network failures for this packet.
	/// </summary>
	class Packet
	{
		public Packet( string _name, string _message, WWWForm _param, Func<string,byte[],bool> dele, string _url=null )
		{
			name=_name;
			message=_message;
			parameter=_param;
			delegate_func=dele;
			url=(_url!=null) ? _url : ServerURL+"/datatransaction00.php";
		}
		public string name;
		public string message;
		public string url;
		public WWWForm parameter;
		public Func<string,byte[],bool> delegate_func;
		public int retry_count;
	}		
	/// <summary>
	/// GetManager runs first so there is an object to host the coroutine. If FlushPacket is already
	/// running, the new packet is picked up by its loop, which rechecks the list count each pass.
	/// </summary>
	static void PushPacket( string name, string message, WWWForm param, Func<string,byte[],bool> func, string url_force=null )
	{
		ARPGNetwork manager=GetManager();
		Packet packet=new Packet(name,message,param,func,url_force);
		
		// append to packet stack
		m_ListPacket.Add(packet);
		
		// if not packet flushing continue, fire.
		if(!m_IsNetworkWorking)
		{
			m_IsNetworkWorking=true;
			manager.StartCoroutine("FlushPacket");
		}
	}
	/// <summary>
	/// Handles packets strictly in order, one request at a time. A form makes the request a POST,
	/// and no form makes it a GET. Callback success and callback failure both remove the packet. A
	/// network error keeps it at the head for an immediate second try, and it is dropped when
	/// retry_count reaches 2, so there are at most two attempts. The coroutine ends when the queue
	/// is empty.
	/// </summary>
	IEnumerator FlushPacket()
	{
		m_IsNetworkWorking=true;
		while(m_ListPacket.Count>0)
		{
			WWW www;
			if(m_ListPacket[0].parameter!=null)
			{
				www=new WWW(m_ListPacket[0].url,m_ListPacket[0].parameter);
			}
			else
			{
				www=new WWW(m_ListPacket[0].url);
			}
			
			// Progress is shown as the packet's text plus a whole percent, for example "Checking
			// DB(42%)".
			LatestPacketMessage=m_ListPacket[0].message+"(0%)";
			while(!www.isDone)
			{
				LatestPacketMessage=m_ListPacket[0].message+"("+(int)(www.progress*100)+"%)";
				yield return null;
			}
			// The text is cleared before the callback runs, so a server message the callback sets
			// stays visible afterward.
			LatestPacketMessage=string.Empty;
			if(www.error==null)
			{
				Debug.Log("" + m_ListPacket[0].name + " - "+ "???");
				try
				{
					LatestPacketIsSucceeded=m_ListPacket[0].delegate_func(www.text,www.bytes);
				}
				catch(Exception e)
				{
					Debug.LogException(e);
					LatestPacketIsSucceeded=false;
				}
				if(LatestPacketIsSucceeded)
				{
					m_ListPacket.RemoveAt(0);
				}
				else
				{
					Debug.Log("Processing Error or Invalid App Error : "+LatestPacketMessage);
					m_ListPacket.RemoveAt(0);
				}
			}
			else
			{
				string backup=m_ListPacket[0].name;
				// The count is incremented before the comparison. The first error leaves it at 1
				// and the packet is retried; the second reaches 2 and removes it.
				if((++m_ListPacket[0].retry_count)>=2)
				{
					m_ListPacket.RemoveAt(0);
				}
				Debug.Log("" + www.error+"\n" + "retry packet : "+ backup);
				LatestPacketIsSucceeded=false;
				LatestPacketMessage="Network connection error!!! [Requires internet accessibility]";
			}
			// Each WWW request is disposed before the next packet is sent.
			www.Dispose();
		}
		
		m_IsNetworkWorking=false;
	}
	/// <summary>
	/// Reflects only the most recently processed packet. It starts true from Awake.
	/// </summary>
	public static bool LatestPacketIsSucceeded { get; private set; }
	public static string LatestPacketMessage { get; private set; }
	/// <summary>
	/// Stays true from the moment a packet is queued until the coroutine has emptied the queue.
	/// </summary>
	public static bool IsNetworkBusy{ get { return m_ListPacket.Count>0 || m_IsNetworkWorking; } }
	static List<Packet> m_ListPacket=new List<Packet>();
	static bool m_IsNetworkWorking=false;
	#endregion
	
	#region about_data_caching
	/// <summary>
	/// Merges a reply into the caches. Every key is optional and only keys that are present change
	/// state, so a partial reply leaves the other fields as they were. Lists and dictionaries are
	/// type-checked, then cast to the List&lt;object&gt; and Dictionary&lt;string,object&gt; forms
	/// that MiniJSON produces.
	/// </summary>
	static void UpdateGameData( Dictionary<string,object> gamedata )
	{
		if(gamedata.ContainsKey("worldstage_list") && gamedata["worldstage_list"] is IList)
		{
			UpdateWorldStageList((List<object>)gamedata["worldstage_list"]);
		}
		if(gamedata.ContainsKey("character_list") && gamedata["character_list"] is IDictionary)
		{
			UpdateCharacterList((Dictionary<string,object>)gamedata["character_list"]);
		}
		if(gamedata.ContainsKey("inventory") && gamedata["inventory"] is IDictionary)
		{
			UpdateInventory((Dictionary<string,object>)gamedata["inventory"]);
		}
		if(gamedata.ContainsKey("rewarditem") && gamedata["rewarditem"] is IList)
		{
			// The reward list is replaced, not appended, whenever the key is present.
			m_ListRewardItem.Clear();
			foreach(object item in (List<object>)gamedata["rewarditem"])
			{
				m_ListRewardItem.Add(Convert.ToInt32(item));
			}
		}
		if(gamedata.ContainsKey("quest_completed") && gamedata["quest_completed"] is IDictionary)
		{
			UpdateQuestList((Dictionary<string,object>)gamedata["quest_completed"],null);
		}
		if(gamedata.ContainsKey("quest_justcompleted") && gamedata["quest_justcompleted"] is IDictionary)
		{
			UpdateQuestList(null,(Dictionary<string,object>)gamedata["quest_justcompleted"]);
		}
		if(gamedata.ContainsKey("timelatestbattle"))
		{
			// The unboxing cast needs exactly a boxed Int64, and any other boxed type throws. The
			// timestamp is moved onto the local clock with ServerTimeLag.
			TimeLastestBattle=(ServerTimeLag+ (System.Int64)gamedata["timelatestbattle"]);
		}
		if(gamedata.ContainsKey("silver"))
		{
			MoneySilver=Convert.ToInt32(gamedata["silver"]);
		}
		if(gamedata.ContainsKey("gold"))
		{
			MoneyGold=Convert.ToInt32(gamedata["gold"]);
		}
		if(gamedata.ContainsKey("stage_max"))
		{
			StageMaxClassID=Convert.ToInt32(gamedata["stage_max"]);
		}
		if(gamedata.ContainsKey("stage_now"))
		{
			StageNowClassID=Convert.ToInt32(gamedata["stage_now"]);
		}
		if(gamedata.ContainsKey("stage_tocontinue"))
		{
			StageToContinueClassID=Convert.ToInt32(gamedata["stage_tocontinue"]);
		}
		if(gamedata.ContainsKey("stage_now_is_raid"))
		{
			// Only a boolean true sets the flag, so a numeric 1 reads as false.
			StageIsRaid=gamedata["stage_now_is_raid"].Equals(true);
		}
		if(gamedata.ContainsKey("stage_now_time_started"))
		{
			StageTimeStarted=ServerTimeLag + Convert.ToSingle(gamedata["stage_now_time_started"]);
		}
	}
	/// <summary>
	/// Replaces the whole world table. Each row must be a List&lt;object&gt; of stage ids, or the
	/// foreach cast throws.
	/// </summary>
	static void UpdateWorldStageList( List<object> worldstage )
	{
		WorldStageList.Clear();
		foreach(List<object> row in worldstage)
		{
			List<int> listid=new List<int>();
			foreach(object item in row)
			{
				listid.Add(Convert.ToInt32(item));
			}
			WorldStageList.Add(listid);
		}
	}
	/// <summary>
	/// Merges quantities by classid. A cached item gets its new count, or is removed when the count
	/// is 0 or less. An uncached item is added with whatever count arrives. For example, {101:3}
	/// merged with {"101":0,"205":2} gives {205:2}, and the sorted list becomes [205].
	/// </summary>
	static void UpdateInventory( Dictionary<string,object> invenlist )
	{
		foreach( string key in invenlist.Keys )
		{
			int classid=Convert.ToInt32(key);
			int qty=Convert.ToInt32(invenlist[key]);
			if(m_HashInventory.ContainsKey(classid))
			{
				if(qty>0)
				{
					m_HashInventory[classid]=qty;
				}
				else
				{
					m_HashInventory.Remove(classid);
				}
			}
			else
			{
				m_HashInventory.Add(classid,qty);
			}
		}
		// refresh list
		m_ListInventory.Clear();
		m_ListInventory.AddRange(m_HashInventory.Keys);
		m_ListInventory.Sort();
	}
	/// <summary>
	/// Each entry is turned into a fresh CCharacterData by ARSerialize and replaces any cached
	/// object with the same classid. Local edits such as skill selection are lost for characters
	/// the reply includes. Characters are never removed, and the hero and summon lists are rebuilt
	/// from the whole cache.
	/// </summary>
	static void UpdateCharacterList( Dictionary<string,object> charlist )
	{
		foreach( string key in charlist.Keys )
		{
			Dictionary<string,object> item=(Dictionary<string,object>)charlist[key];
			CCharacterData data=new CCharacterData();
			object data_obj=data;
			ARSerialize.Deserialize(ref data_obj, item);
			data=data_obj as CCharacterData;
			// caching
			if(m_HashCharacter.ContainsKey(data.classid))
			{
				m_HashCharacter[data.classid]=data;
			}
			else
			{
				m_HashCharacter.Add(data.classid,data);
			}
		}
		// extract hero and summon
		m_ListHero.Clear();
		m_ListSummon.Clear();
		foreach( int classid in m_HashCharacter.Keys )
		{
			if(classid<60000)
			{
				m_ListHero.Add(classid);
			}
			else
			{
				m_ListSummon.Add(classid);
			}
		}
	}
	/// <summary>
	/// Either argument may be null to skip that part, and non-numeric keys are skipped. Completed
	/// entries keep the highest difficulty seen. Just-completed entries replace the previous
	/// just-completed set and are also merged into completed. For example, completed {1010:1} with
	/// just {"1010":2} gives completed 1010:2.
	/// </summary>
	static void UpdateQuestList( Dictionary<string,object> questlist, Dictionary<string,object> questjust )
	{
		if(questlist!=null)
		{
			foreach( string key in questlist.Keys )
			{
				int stageclassid;
				if(!int.TryParse(key,out stageclassid))
					continue;
				int maxdifficulty=Convert.ToInt32(questlist[key]);
				if(m_HashQuestCompleted.ContainsKey(stageclassid))
				{
					m_HashQuestCompleted[stageclassid]=Mathf.Max(m_HashQuestCompleted[stageclassid],maxdifficulty);
				}
				else
				{
					m_HashQuestCompleted.Add(stageclassid,maxdifficulty);
				}
			}
		}
		if(questjust!=null)
		{
			m_HashQuestJustCompleted.Clear();
			
			foreach( string key in questjust.Keys )
			{
				int stageclassid;
				if(!int.TryParse(key,out stageclassid))
					continue;
				int maxdifficulty=Convert.ToInt32(questjust[key]);
				if(m_HashQuestCompleted.ContainsKey(stageclassid))
				{
					m_HashQuestCompleted[stageclassid]=Mathf.Max(m_HashQuestCompleted[stageclassid],maxdifficulty);
				}
				else
				{
					m_HashQuestCompleted.Add(stageclassid,maxdifficulty);
				}

				if(m_HashQuestJustCompleted.ContainsKey(stageclassid))
				{
					m_HashQuestJustCompleted[stageclassid]=Mathf.Max(m_HashQuestJustCompleted[stageclassid],maxdifficulty);
				}
				else
				{
					m_HashQuestJustCompleted.Add(stageclassid,maxdifficulty);
				}
			}
		}
	}
	#endregion
	
	#region lookup_data
	public static int StageIDTOClassID( int stageid )
	{
		// Truncates the last digit. Stage id 1234 gives class id 1230, to which callers add a
		// difficulty.
		return (stageid/10)*10;
	}
	/// <summary>
	/// Looks up the stage id in WorldStageList[worldindex][selectindex] and adds the difficulty.
	/// For example, a stored 1035 with difficulty 2 gives 1032. If either index is too large, it
	/// returns selectindex plus difficulty instead.
	/// </summary>
	public static int GetStageClassID( int worldindex, int selectindex, int difficulty )
	{
		if(worldindex<WorldStageList.Count && selectindex<WorldStageList[worldindex].Count)
		{
			int stageid=WorldStageList[worldindex][selectindex];
			return StageIDTOClassID(stageid)+difficulty;
		}
		return selectindex + difficulty;
	}
	public static CCharacterData GetCharacter( int classid )
	{
		if(m_HashCharacter.ContainsKey(classid))
		{
			return m_HashCharacter[classid];
		}
		return null;
	}
	/// <summary>
	/// Returns a copy of the keys in dictionary order, unsorted.
	/// </summary>
	public static List<int> GetCharacterList()
	{
		return new List<int>(m_HashCharacter.Keys);
	}
	/// <summary>
	/// Counts only classids from 30001 to 39999 and returns them sorted. The summon version below
	/// uses 60001 to 69999.
	/// </summary>
	public static List<int> GetHeroCharacterList()
	{
		List<int> list=new List<int>();
		foreach( CCharacterData item in m_HashCharacter.Values )
		{
			if(item.classid>30000 && item.classid<=39999)
			list.Add(item.classid);
		}
		list.Sort();
		return list;
	}
	public static List<int> GetSummonCharacterList()
	{
		List<int> list=new List<int>();
		foreach( CCharacterData item in m_HashCharacter.Values )
		{
			if(item.classid>60000 && item.classid<=69999)
				list.Add(item.classid);
		}
		list.Sort();
		return list;
	}
	/// <summary>
	/// Toggles a skill in the character's selection and keeps at most two, dropping the oldest. For
	/// example, [10,20] plus 30 gives [20,30]. SavePartyInfo writes only the party lists; the
	/// selection is sent to the server by SendPacket_ChangeSkill.
	/// </summary>
	public static void SwapCharacterSkill( int char_classid, int skill_classid )
	{
		CCharacterData ch=GetCharacter(char_classid);
		if(ch==null)
		{
			return;
		}
		if(ch.skill_selected.Contains(skill_classid))
		{
			ch.skill_selected.Remove(skill_classid);
		}
		else
		{
			ch.skill_selected.Add(skill_classid);
			if(ch.skill_selected.Count>2)
			{
				ch.skill_selected.RemoveAt(0);
			}
		}
		// caching
		SavePartyInfo();
	}
	public static int[] GetCharacterSkill( int char_classid )
	{
		CCharacterData ch=GetCharacter(char_classid);
		if(ch==null)
		{
			// Returns an empty array for an unknown character, so callers can still check the
			// length.
			return new int[0];
		}
		return ch.skill_selected.ToArray();
	}
	/// <summary>
	/// Passive levels are keyed by the skill id as a string. Missing entries give 0, and negative
	/// values are clamped to 0.
	/// </summary>
	public static int GetCharacterPassiveSkillLevel( int char_classid, int skillid )
	{
		CCharacterData ch=GetCharacter(char_classid);
		if(ch==null || ch.passive_skill_level==null)
		{
			return 0;
		}
		return Mathf.Max(0,ch.passive_skill_level.ContainsKey(skillid.ToString()) ? ch.passive_skill_level[skillid.ToString()]:0);
	}
	public static void SetCharacterEquip( int char_classid, EQUIPMENT index, int equip_classid )
	{
		CCharacterData ch=GetCharacter(char_classid);
		if(ch==null)
		{
			return;
		}
		// The list must already hold at least index+1 elements, as the server data fills it.
		// Otherwise the indexer throws ArgumentOutOfRangeException.
		ch.equip_selected[(int)index]=equip_classid;
	}
	public static int GetCharacterEquip( int char_classid, EQUIPMENT index )
	{
		CCharacterData ch=GetCharacter(char_classid);
		if(ch==null)
		{
			return 0;
		}
		return ch.equip_selected[(int)index];
	}
	/// <summary>
	/// Sums base_attack over equipped items with classid above 0 that exist in the DB. It then adds
	/// level times effect_attackbonus for each passive skill listed on the character. skill_bonus
	/// adds extra levels that are not yet saved. For example, weapon 12 plus a level 3 skill with
	/// bonus 1 and effect 2.5 gives 12 + 4 × 2.5 = 22.
	/// </summary>
	public static float GetCharacterEquipAttackPower( ARDBAccess2 DB, int char_classid, Dictionary<int,int> skill_bonus=null )
	{
		CCharacterData ch=GetCharacter(char_classid);
		if(ch==null)
		{
			return 0.0f;
		}
		float stack=0.0f;
		foreach( int equip_classid in ch.equip_selected )
		{
			if(equip_classid<=0 || !DB.IsExist(equip_classid))
				continue;
			stack+=DB.GetDBNumber(equip_classid,"base_attack");
		}
		// passive skill effect is calculated directly from skill levelup
		int[] skills=DB.GetDBMultiInteger(char_classid,"passive_skill",";");
		if(skills!=null)
		{
			foreach(int skillid in skills)
			{
				if(skillid<=0 || !DB.IsExist(skillid))
					continue;
				int skill_lv=GetCharacterPassiveSkillLevel(char_classid,skillid);
				// + current temporary level
				if(skill_bonus!=null && skill_bonus.ContainsKey(skillid))
				{
					skill_lv+=skill_bonus[skillid];
				}
				float skill_val=DB.GetDBNumber(skillid,"effect_attackbonus");
				stack+=skill_lv * skill_val;
			}
		}
		return stack;
	}
	/// <summary>
	/// Same rule as the attack total, using the item's atk_speed and the skill's
	/// effect_attackspeedbonus.
	/// </summary>
	public static float GetCharacterEquipAttackSpeed( ARDBAccess2 DB, int char_classid, Dictionary<int,int> skill_bonus=null )
	{
		CCharacterData ch=GetCharacter(char_classid);
		if(ch==null)
		{
			return 0.0f;
		}
		float stack=0.0f;
		foreach( int equip_classid in ch.equip_selected )
		{
			if(equip_classid<=0 || !DB.IsExist(equip_classid))
				continue;
			stack+=DB.GetDBInteger(equip_classid,"atk_speed");
		}
		// passive skill effect is calculated directly from skill levelup
		int[] skills=DB.GetDBMultiInteger(char_classid,"passive_skill",";");
		if(skills!=null)
		{
			foreach(int skillid in skills)
			{
				if(skillid<=0 || !DB.IsExist(skillid))
					continue;
				int skill_lv=GetCharacterPassiveSkillLevel(char_classid,skillid);
				// + current temporary level
				if(skill_bonus!=null && skill_bonus.ContainsKey(skillid))
				{
					skill_lv+=skill_bonus[skillid];
				}
				float skill_val=DB.GetDBNumber(skillid,"effect_attackspeedbonus");
				stack+=skill_lv * skill_val;
			}
		}
		return stack;
	}
	/// <summary>
	/// Same rule, using the item's critical and the skill's effect_critical.
	/// </summary>
	public static float GetCharacterEquipCriticalRate( ARDBAccess2 DB, int char_classid, Dictionary<int,int> skill_bonus=null )
	{
		CCharacterData ch=GetCharacter(char_classid);
		if(ch==null)
		{
			return 0.0f;
		}
		float stack=0.0f;
		foreach( int equip_classid in ch.equip_selected )
		{
			if(equip_classid<=0 || !DB.IsExist(equip_classid))
				continue;
			stack+=DB.GetDBInteger(equip_classid,"critical");
		}
		// passive skill effect is calculated directly from skill levelup
		int[] skills=DB.GetDBMultiInteger(char_classid,"passive_skill",";");
		if(skills!=null)
		{
			foreach(int skillid in skills)
			{
				if(skillid<=0 || !DB.IsExist(skillid))
					continue;
				int skill_lv=GetCharacterPassiveSkillLevel(char_classid,skillid);
				// + current temporary level
				if(skill_bonus!=null && skill_bonus.ContainsKey(skillid))
				{
					skill_lv+=skill_bonus[skillid];
				}
				float skill_val=DB.GetDBNumber(skillid,"effect_critical");
				stack+=skill_lv * skill_val;
			}
		}
		return stack;
	}
	/// <summary>
	/// Same rule, using the item's hit_rate and the skill's effect_hitrate.
	/// </summary>
	public static float GetCharacterEquipHitRate( ARDBAccess2 DB, int char_classid, Dictionary<int,int> skill_bonus=null )
	{
		CCharacterData ch=GetCharacter(char_classid);
		if(ch==null)
		{
			return 0.0f;
		}
		float stack=0.0f;
		foreach( int equip_classid in ch.equip_selected )
		{
			if(equip_classid<=0 || !DB.IsExist(equip_classid))
				continue;
			stack+=DB.GetDBInteger(equip_classid,"hit_rate");
		}
		// passive skill effect is calculated directly from skill levelup
		int[] skills=DB.GetDBMultiInteger(char_classid,"passive_skill",";");
		if(skills!=null)
		{
			foreach(int skillid in skills)
			{
				if(skillid<=0 || !DB.IsExist(skillid))
					continue;
				int skill_lv=GetCharacterPassiveSkillLevel(char_classid,skillid);
				// + current temporary level
				if(skill_bonus!=null && skill_bonus.ContainsKey(skillid))
				{
					skill_lv+=skill_bonus[skillid];
				}
				float skill_val=DB.GetDBNumber(skillid,"effect_hitrate");
				stack+=skill_lv * skill_val;
			}
		}
		return stack;
	}
	/// <summary>
	/// Same rule, using the item's evade_rate and the skill's effect_evaderate.
	/// </summary>
	public static float GetCharacterEquipEvadeRate( ARDBAccess2 DB, int char_classid, Dictionary<int,int> skill_bonus=null )
	{
		CCharacterData ch=GetCharacter(char_classid);
		if(ch==null)
		{
			return 0.0f;
		}
		float stack=0.0f;
		foreach( int equip_classid in ch.equip_selected )
		{
			if(equip_classid<=0 || !DB.IsExist(equip_classid))
				continue;
			stack+=DB.GetDBInteger(equip_classid,"evade_rate");
		}
		// passive skill effect is calculated directly from skill levelup
		int[] skills=DB.GetDBMultiInteger(char_classid,"passive_skill",";");
		if(skills!=null)
		{
			foreach(int skillid in skills)
			{
				if(skillid<=0 || !DB.IsExist(skillid))
					continue;
				int skill_lv=GetCharacterPassiveSkillLevel(char_classid,skillid);
				// + current temporary level
				if(skill_bonus!=null && skill_bonus.ContainsKey(skillid))
				{
					skill_lv+=skill_bonus[skillid];
				}
				float skill_val=DB.GetDBNumber(skillid,"effect_evaderate");
				stack+=skill_lv * skill_val;
			}
		}
		return stack;
	}
	/// <summary>
	/// Same rule, using the item's base_defense read as a number and the skill's
	/// effect_defensebonus.
	/// </summary>
	public static float GetCharacterEquipDefensePower( ARDBAccess2 DB, int char_classid, Dictionary<int,int> skill_bonus=null )
	{
		CCharacterData ch=GetCharacter(char_classid);
		if(ch==null)
		{
			return 0.0f;
		}
		float stack=0.0f;
		foreach( int equip_classid in ch.equip_selected )
		{
			if(equip_classid<=0 || !DB.IsExist(equip_classid))
				continue;
			stack+=DB.GetDBNumber(equip_classid,"base_defense");
		}
		// passive skill effect is calculated directly from skill levelup
		int[] skills=DB.GetDBMultiInteger(char_classid,"passive_skill",";");
		if(skills!=null)
		{
			foreach(int skillid in skills)
			{
				if(skillid<=0 || !DB.IsExist(skillid))
					continue;
				int skill_lv=GetCharacterPassiveSkillLevel(char_classid,skillid);
				// + current temporary level
				if(skill_bonus!=null && skill_bonus.ContainsKey(skillid))
				{
					skill_lv+=skill_bonus[skillid];
				}
				float skill_val=DB.GetDBNumber(skillid,"effect_defensebonus");
				stack+=skill_lv * skill_val;
			}
		}
		return stack;
	}
	/// <summary>
	/// Same rule, using the item's base_hp and the skill's effect_hpbonus.
	/// </summary>
	public static float GetCharacterEquipHitpoint( ARDBAccess2 DB, int char_classid, Dictionary<int,int> skill_bonus=null )
	{
		CCharacterData ch=GetCharacter(char_classid);
		if(ch==null)
		{
			return 0.0f;
		}
		float stack=0.0f;
		// add equitment hp
		foreach( int equip_classid in ch.equip_selected )
		{
			if(equip_classid<=0 || !DB.IsExist(equip_classid))
				continue;
			stack+=DB.GetDBInteger(equip_classid,"base_hp");
		}
		// passive skill effect is calculated directly from skill levelup
		int[] skills=DB.GetDBMultiInteger(char_classid,"passive_skill",";");
		if(skills!=null)
		{
			foreach(int skillid in skills)
			{
				if(skillid<=0 || !DB.IsExist(skillid))
					continue;
				int skill_lv=GetCharacterPassiveSkillLevel(char_classid,skillid);
				// + current temporary level
				if(skill_bonus!=null && skill_bonus.ContainsKey(skillid))
				{
					skill_lv+=skill_bonus[skillid];
				}
				float skill_val=DB.GetDBNumber(skillid,"effect_hpbonus");
				stack+=skill_lv * skill_val;
			}
		}
		return stack;
	}
	/// <summary>
	/// Returns 0 for items not held, since UpdateInventory removes items whose count drops to 0 or
	/// below.
	/// </summary>
	public static int GetInventoryItemCount( int classid )
	{
		if(m_HashInventory.ContainsKey(classid))
		{
			return m_HashInventory[classid];
		}
		return 0;
	}
	#endregion
	#region party
	/// <summary>
	/// Clears the lists but not the snapshot arrays, so GetPartyHero, GetPartySummon and
	/// GetPartyList keep returning the old party until RefreshPartyInfo runs.
	/// </summary>
	public static void ClearParty()
	{
		m_StagePartyList.Clear();
		m_HeroPartyList.Clear();
		m_SummonPartyList.Clear();
	}
	/// <summary>
	/// Keeps the first two heroes and the first two summons, snapshots both, then builds the stage
	/// party with heroes before summons. For example, heroes [31001,31002,31003] and summons
	/// [60001] give the stage party [31001,31002,60001].
	/// </summary>
	public static void RefreshPartyInfo()
	{
		// for slots
		if(m_HeroPartyList.Count>2)
		{
			m_HeroPartyList.RemoveRange(2, m_HeroPartyList.Count-2);
		}
		if(m_SummonPartyList.Count>2)
		{
			m_SummonPartyList.RemoveRange(2, m_SummonPartyList.Count-2);
		}
		// backup
		m_HeroPartyArray=m_HeroPartyList.ToArray();
		m_SummonPartyArray=m_SummonPartyList.ToArray();
		
		// temp data used from stage
		m_StagePartyList.Clear();
		m_StagePartyList.AddRange(m_HeroPartyList);
		m_StagePartyList.AddRange(m_SummonPartyList);
		
		m_StagePartyArray=m_StagePartyList.ToArray();
	}
	/// <summary>
	/// Order is kept, so only the first two classids survive the refresh. The result is written to
	/// PlayerPrefs.
	/// </summary>
	public static void SetPartyHero( int[] list_classid )
	{
		m_HeroPartyList.Clear();
		foreach(int classid in list_classid)
		{
			m_HeroPartyList.Add(classid);
		}
		RefreshPartyInfo();
		SavePartyInfo();
	}
	public static void SwapPartyHero( int classid )
	{
		// Classids below 10000 are ignored.
		if(classid<10000)
		{
			return;
		}
		if(m_HeroPartyList.Contains(classid))
		{
			m_HeroPartyList.Remove(classid);
		}
		else
		{
			m_HeroPartyList.Add(classid);
		}
		// When the list overflows, the oldest member is dropped, unlike RefreshPartyInfo, which
		// keeps the first two. For example, [A,B] toggled with C gives [B,C].
		if(m_HeroPartyList.Count>2)
		{
			m_HeroPartyList.RemoveAt(0);
		}
		RefreshPartyInfo();
		SavePartyInfo();
	}
	public static int GetPartyHero( int index )
	{
		// Returns 0 for an index past the snapshot.
		return (m_HeroPartyArray.Length>index) ?  m_HeroPartyArray[index] : 0;
	}
	
	public static void SetPartySummon( int[] list_classid )
	{
		m_SummonPartyList.Clear();
		foreach(int classid in list_classid)
		{
			m_SummonPartyList.Add(classid);
		}
		RefreshPartyInfo();
		SavePartyInfo();
	}
	public static void SwapPartySummon( int classid )
	{
		if(classid<10000)
		{
			return;
		}
		if(m_SummonPartyList.Contains(classid))
		{
			m_SummonPartyList.Remove(classid);
		}
		else
		{
			m_SummonPartyList.Add(classid);
		}
		if(m_SummonPartyList.Count>2)
		{
			m_SummonPartyList.RemoveAt(0);
		}
		RefreshPartyInfo();
		SavePartyInfo();
	}
	public static int GetPartySummon( int index )
	{
		return (m_SummonPartyArray.Length>index) ? m_SummonPartyArray[index] : 0;
	}
	/// <summary>
	/// Checks the live stage list, which only RefreshPartyInfo rebuilds.
	/// </summary>
	public static bool IsPartyMember( int classid )
	{
		return (m_StagePartyList.Contains(classid));
	}
	/// <summary>
	/// Returns the shared snapshot array itself, not a copy.
	/// </summary>
	public static int[] GetPartyList()
	{
		return m_StagePartyArray;
	}
	static void SavePartyInfo()
	{
		// The JSON keys match the field names, and LoadPartyInfo reads them back by those names.
		Dictionary<string,object> rest=new Dictionary<string, object>();
		rest.Add("m_HeroPartyList",m_HeroPartyList);
		rest.Add("m_SummonPartyList",m_SummonPartyList);

		string json_str=MiniJSON.Json.Serialize(rest);
		// write game data
		PlayerPrefs.SetString("PARTYINFO", json_str);
	}
	/// <summary>
	/// Uses every owned hero and summon in sorted order. RefreshPartyInfo then keeps the two lowest
	/// classids of each.
	/// </summary>
	static void LoadDefaultPartyInfo()
	{
		List<int> list=GetHeroCharacterList();
		m_HeroPartyList=new List<int>(list);
		list=GetSummonCharacterList();
		m_SummonPartyList=new List<int>(list);
		RefreshPartyInfo();
	}
	static void LoadPartyInfo()
	{
		// A missing key yields an empty string, which leaves rest null and leads to the defaults
		// below.
		string str=PlayerPrefs.GetString("PARTYINFO");
		Dictionary<string,object> rest=null;
		if(str!=null && str.Length>0)
		{
			rest=(Dictionary<string,object>)MiniJSON.Json.Deserialize(str);
		}
		// New list objects replace the old ones, so any reference taken earlier stops tracking the
		// party.
		m_HeroPartyList=new List<int>();
		m_SummonPartyList=new List<int>();
		object obj_party=rest!=null ? rest["m_HeroPartyList"] : null;
		object obj_summon=rest!=null ? rest["m_HeroPartyList"] : null;
		if(rest!=null
		   && obj_party!=null
		   && obj_summon!=null
		   && obj_party is IList && obj_summon is IList)
		{
			foreach(object item in (List<object>)rest["m_HeroPartyList"])
			{
				m_HeroPartyList.Add(Convert.ToInt32(item));
			}
			foreach(object item in (List<object>)rest["m_SummonPartyList"])
			{
				m_SummonPartyList.Add(Convert.ToInt32(item));
			}
			RefreshPartyInfo();
		}
		// The defaults apply only when both groups are empty.
		if(m_HeroPartyList.Count<=0&&m_SummonPartyList.Count<=0)
		{
			LoadDefaultPartyInfo();
		}
	}
	#endregion
	// Quest Check
	public static bool IsQuestCompleted( int stage_classid )
	{
		return m_HashQuestCompleted.ContainsKey(stage_classid);
	}
	public static bool IsQuestJustCompleted( int stage_classid )
	{
		return m_HashQuestJustCompleted.ContainsKey(stage_classid);
	}
	/// <summary>
	/// Returns the highest difficulty cleared, or -1 if the stage was never completed.
	/// </summary>
	public static int GetQuestDifficultyMax(int stage_classid)
	{
		return m_HashQuestCompleted.ContainsKey(stage_classid) ? m_HashQuestCompleted[stage_classid] : -1;
	}
	#region monobehaviour
	void Awake()
	{
		// The service manager is created first. The success flag starts true until a packet is
		// processed. The party is loaded so the snapshot arrays exist before any getter reads
		// them.
		RichTailService.GetManager();
		LatestPacketIsSucceeded=true;
		LoadPartyInfo();
	}
	void Update()
	{
		m_FPSSumCount++;
		m_FPSElaspedTime+=Time.deltaTime;
		// Averages frames over each window longer than 5 seconds. For example, 310 frames in 5.02
		// s gives about 61.75.
		if(m_FPSElaspedTime>5.0f)
		{
			m_FPSLatestValue=m_FPSSumCount/m_FPSElaspedTime;
			m_FPSSumCount=0;
			m_FPSElaspedTime=0;
		}
	}
	#endregion
	#region xml utility for packege version
	/// <summary>
	/// Depth-first pre-order search that returns the first node with the given name at any depth,
	/// or null. The recursive calls pass XmlNode children, so they use the overload below.
	/// </summary>
	static System.Xml.XmlNode FindChildNode( System.Xml.XmlDocument parent, string name )
	{
		for(int i=0;i<parent.ChildNodes.Count;i++)
		{
			if(parent.ChildNodes[i].Name==name)
			{
				return parent.ChildNodes[i];
			}
			System.Xml.XmlNode found=FindChildNode(parent.ChildNodes[i],name);
			if(found!=null)
			{
				return found;
			}
		}
		return null;
	}
	static System.Xml.XmlNode FindChildNode( System.Xml.XmlNode parent, string name )
	{
		for(int i=0;i<parent.ChildNodes.Count;i++)
		{
			if(parent.ChildNodes[i].Name==name)
			{
				return parent.ChildNodes[i];
			}
			System.Xml.XmlNode found=FindChildNode(parent.ChildNodes[i],name);
			if(found!=null)
			{
				return found;
			}
		}
		return null;
	}
	/// <summary>
	/// Reads the "version" text resource as XML and returns the revision attribute of the first
	/// "entry" node. It returns "0" when the resource or attribute is missing. Any exception,
	/// including a null entry when no such node exists, is logged and also gives "0". The result is
	/// sent as appversion by SendPacket_DownloadDB.
	/// </summary>
	public static string ReadVersion()
	{
		string strver="0";
		
		try
		{
			TextAsset asset=Resources.Load<TextAsset>("version");
			if(asset==null)
				return strver;
			
			System.Xml.XmlDocument doc=new System.Xml.XmlDocument();
			doc.LoadXml(asset.text);
			
			System.Xml.XmlNode entry=FindChildNode(doc,"entry");
			System.Xml.XmlAttribute revision=entry.Attributes["revision"];
			if(revision!=null)
			{
				strver=revision.Value;
			}
			Debug.Log("found revision info : "+strver);
		}
		catch (System.Exception e)
		{
			Debug.Log(e.ToString());
		}
		
		return strver;
	}
	#endregion
	/// <summary>
	/// Per-character state filled from server data by ARSerialize. skill_selected holds the active
	/// skills, passive_skill_level maps skill ids as strings to levels, and equip_selected is
	/// indexed by EQUIPMENT.
	/// </summary>
	public class CCharacterData
	{
		public int classid;
		public int experience;
		public int exp_previous;
		public int exp_present_level;
		public int exp_next_level;
		public int experience_max;
		public int expcurve;
		public int level;
		public int level_max;
		public int hitpoint;
		public int hitpoint_max;
		public List<int> skill_selected=new List<int>();
		public Dictionary<string,int> passive_skill_level=new Dictionary<string, int>();
		/// <summary>
		/// Created with a capacity of 6 but no elements; it gets elements only from deserialized
		/// data.
		/// </summary>
		public List<int> equip_selected=new List<int>((int)EQUIPMENT.MAXCOUNT);
	}
}
