/*
 * Runs the whole lobby scene as one MonoBehaviour. On start it gathers every window panel under
 * three canvas groups and registers its own Window_ coroutines by name; after that OnButtonClick
 * routes each button click to a TouchWindow_<lowercased window name> coroutine. ChangeUIScene,
 * ReturnUIScene and PopupUIScene switch panels on and off, keep a back stack in
 * m_ListWindowPrevious and start the matching ShowWindow_ and HideWindow_ coroutines, so a window
 * sets itself up each time it appears. The selected world, stage, difficulty and party slot fields
 * are shared by the map, ready, status, equip and skill windows, which read their data from the
 * ARPGNetwork statics and the DB tables. StartNewStage settles difficulty and party, saves the
 * choices to PlayerPrefs and runs LoadGameScene, which hands control to m_Process01.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;

public class SceneLobby03 : MonoBehaviour {

	/// <summary>
	/// Returns MyVersion, which starts as "Rev. Unknown" and is rewritten whenever the splash or
	/// options window is shown.
	/// </summary>
	public static string AppVersion { get { return MyVersion; } }
	/// <summary>
	/// Created in Start before any window opens; every ShowWindow_ and TouchWindow_ coroutine reads
	/// text, stage and item rows through it, so they must not run before Start.
	/// </summary>
	public ARDBAccess2 DB { get; private set; }
	public static SystemLanguage OptionLanguage { get; set; }
	/// <summary>
	/// Builds the column suffix that DB text lookups append, e.g. "name" + suffix gives "name" for
	/// Korean, "name_jp" for Japanese and "name_en" for every other value, Unknown included.
	/// </summary>
	public static string OptionLanguageSurfix {
		get {
			switch (OptionLanguage) {
			case SystemLanguage.Korean: return string.Empty;
			case SystemLanguage.Japanese: return "_jp";
			}
			return "_en";
		}
	}
	public Transform WindowPresent { get { return m_WindowPresent; } } 

	/// <summary>
	/// Set to 1 once the game server URL request succeeds on the wifi window; Start reads it, and a
	/// missing key reads as 0, so the language window appears until setup has completed once.
	/// </summary>
	private const string KEY_SETUP = "SETUP_VERSION";
	/// <summary>
	/// Set to 1 when the player follows the review link, which stops ShowWindow_result_win_ui from
	/// offering the review prompt again.
	/// </summary>
	private const string KEY_APPREVIEW = "REVIEW_VERSION";
	/// <summary>
	/// Holds the stage class id for which the review prompt was last offered, so the same stage
	/// never triggers it twice in a row.
	/// </summary>
	private const string KEY_REQUEST_APPREVIEW_LATEST = "REVIEW_REQUESTLATEST";
	/// <summary>
	/// The cost of raising a passive skill from level L is L times this unit, so upgrades from
	/// level 0 cost nothing in the UI buffer calculation.
	/// </summary>
	private const int UnitMoney_For_Upgrade_PassiveSkill = 50; // 1050, 1100, 1150, 1200, ...
	private static string MyVersion = "Rev. Unknown";

	/// <summary>
	/// Names of this class's non-public instance methods that contain "Window_", filled once in
	/// Start; IsExistCoroutine checks against it before a coroutine is started by name.
	/// </summary>
	private List<string> m_ListMethodName = new List<string>();
	private Canvas m_Canvas;
	private EventSystem m_EventSystem;
	/// <summary>
	/// Every direct child of the pro_UI, pro_pop_UI and pro_talkbox groups; ChangeUIScene and
	/// PopupUIScene find windows only by exact name in this list.
	/// </summary>
	private List<Transform> m_ListUIWindow = new List<Transform>();
	/// <summary>
	/// The window that FindWidget(name), OnButtonClick dispatch and OnGUI rendering all work
	/// against; null until the first ChangeUIScene.
	/// </summary>
	private Transform m_WindowPresent = null;
	/// <summary>
	/// Back stack of earlier windows: ChangeUIScene pushes when asked to save the previous page,
	/// ReturnUIScene pops the last one, and ResetUIScene and CloseUIScene empty it.
	/// </summary>
	private List<Transform> m_ListWindowPrevious = new List<Transform>();

	public ARPGProcess01 m_Process01;
	public GameObject m_CameraObject;
	public Camera m_UI3DCamera;
	/// <summary>
	/// Screen rectangle with a top-left origin, set by UpdateUI3DCameraView from the "3d_cha"
	/// widget and used by OnGUI to place the character render.
	/// </summary>
	private Rect m_UI3DCameraRect;
	public GameObject m_Lobby3DBG;
	public bool m_Lobby3DBGVisible;
	public GameObject m_LobbyAssemble;
	public AudioSource m_JukeBox;
	/// <summary>
	/// Ambient light as the scene started, restored by ReassembleLobbyCharacter before it places
	/// the lobby models.
	/// </summary>
	private Color m_AmbientColor;
	/// <summary>
	/// Text widget named "errormessage_text" that Update keeps in step with
	/// ARPGNetwork.LatestPacketMessage.
	/// </summary>
	private Text m_MessageBox;

	// Ready, Utility
	private int m_SelectedWorldMapIndex = 0;
	/// <summary>
	/// Normally a zero-based stage index 0 to 9 within the world, but StartNewStage(id) and the
	/// labyrinth paths store a full stage class id here; StartChainedStage tells the two apart by
	/// the value being above 10000.
	/// </summary>
	private int m_SelectedStage = 0;
	/// <summary>
	/// Difficulty level: 0 is normal, and the map and ready texts show "[HARD]" for any other
	/// value.
	/// </summary>
	private int m_SelectedDifficulty = 0;
	/// <summary>
	/// Party slot index (0 or 1) passed to ARPGNetwork.GetPartyHero, not a class id; also persisted
	/// as "SelectedHeroIndex".
	/// </summary>
	private int m_SelectedHero = 0;
	/// <summary>
	/// Party summon slot index (0 or 1) read by ShowWindow_summon_info_ui.
	/// </summary>
	private int m_SelectedSummon = 0;
	/// <summary>
	/// Two toggleable shop items on the ready window, indexed 0 for the buff button and 1 for the
	/// attack button.
	/// </summary>
	private CashItem[] m_ListCashItem = new CashItem[2];
	/// <summary>
	/// Pending window switch set by PreserveChangeUIScene and applied by Update through
	/// ApplyPreservedUIScene; while both are null nothing is pending.
	/// </summary>
	private Transform m_PreservedPagePrev = null;
	private Transform m_PreservedPageNext = null;
	/// <summary>
	/// Slash-separated path of the last clicked widget, built in OnButtonClick and only logged when
	/// a window has no touch handler.
	/// </summary>
	private string m_ButtonPathInputLatest = string.Empty;
	private Transform m_ButtonInputLatest = null;
	/// <summary>
	/// Skill class id shown in the skill window's info panel; set on each skill click.
	/// </summary>
	private int m_SkillLatest = 0;
	/// <summary>
	/// Set on any skill or passive change in the skill window; HideWindow_hero_skill_ui sends the
	/// change to the server only when it is true.
	/// </summary>
	private bool m_SkillChanged = false;
	/// <summary>
	/// Item class id shown in the equip window's detail panel; set when an item is equipped, viewed
	/// or sold.
	/// </summary>
	private int m_EquipLatest = 0;
	/// <summary>
	/// Callback run by TouchWindow_warning_1btn after the one-button popup closes; may be null.
	/// </summary>
	private System.Action m_PopUpOKDel = null;
	private string m_PopupText = string.Empty;
	/// <summary>
	/// Shared counter that every help button advances, so the tutorial a help press shows depends
	/// on presses made in other windows too.
	/// </summary>
	private int m_TutorialHelpCount = 0;
	/// <summary>
	/// Passive skill id mapped to the number of level-ups bought in the skill window but not yet
	/// sent; stat gauges, levels and money shown in that window all add these pending levels.
	/// </summary>
	private Dictionary<int, int> m_PassiveSkillUIBuffer = new Dictionary<int, int>();
	/// <summary>
	/// Guards LoadGameScene so a second start request while a load is running does nothing.
	/// </summary>
	private bool m_LoadingStarted = false;
	/// <summary>
	/// True while DownloadCustomPacket runs; the wifi and splash coroutines wait on it as well as
	/// on ARPGNetwork.IsNetworkBusy.
	/// </summary>
	private bool m_DownloadingPacket = false; // download for login
	/// <summary>
	/// Server notice text; the splash notice panel is shown only when it is longer than 5
	/// characters, so the initial "empty" (5 characters) keeps it hidden.
	/// </summary>
	private string m_TextNotice = "empty";
	/// <summary>
	/// Set to true when DownloadCustomPacket begins and back to false on any failed step, so once
	/// the download finishes it tells whether every step succeeded; splash buttons reload scene 0
	/// when it is false.
	/// </summary>
	private bool m_DownloadedSuccessfully = false;

	/// <summary>
	/// Selection state of one shop item on the ready window, toggled by its button; ClassID is the
	/// DB row used for its description.
	/// </summary>
	private class CashItem {
		public bool Checked;
		public int ClassID;
		public CashItem(int classid) {
			Checked = false;
			ClassID = classid;
		}
	}

	/// <summary>
	/// Snapshot of a window child's resting world position and screen side, taken by
	/// FindWidgetTransformList and used by ShiftWidgetPosition to slide it in from the left or
	/// right edge.
	/// </summary>
	private class WidgetPosition {
		public RectTransform widgetTransform;
		public int depth;
		public Vector3 position;
		public bool isLeft;
	}

	/// <summary>
	/// Searches the loaded scene on every call, so callers in tight loops should keep the result.
	/// </summary>
	public static SceneLobby03 Get() {
		return FindObjectOfType<SceneLobby03>();
	}

	void OnDestroy() {
	}

	/// <summary>
	/// Sets up the lobby in an order that later code relies on: the coroutine name list, DB and
	/// managers first, then canvas, windows and message box, and only then the first window,
	/// because ChangeUIScene needs m_ListUIWindow and ShowWindow_ coroutines need DB.
	/// </summary>
	IEnumerator Start() {
		// @ Save RPC list
		var tp = typeof(SceneLobby03);
		// DeclaredOnly with NonPublic and Instance collects the private coroutines such as
		// ShowWindow_splash2, which have no access modifier; a Window_ coroutine made public would
		// drop out of this list and never be started.
		var methods = tp.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
		string rpc_list = string.Empty;
		foreach(var method in methods) {
			if( method.Name.Contains( "Window_" ) ){
				m_ListMethodName.Add(method.Name);
				rpc_list += " " + method.Name;
			}
		}
		Debug.Log("RPC method from SceneLobby03 :" + rpc_list);

		// @ 
		DB = ARDBAccess2.CreateDB();
		ARUtil.GetManager();
		{ // Workaround for ANumber
			// Loads the number texture and passes it to AREffect before any effect needs to draw
			// digits.
			var tex = ARResource.Load( "image/_ui/uinumber002" , typeof(Texture2D)) as Texture2D;
			AREffect.SetTextureForNumber(tex); 
		}
		ARPGObjectManager.GetManager();
		// Title music starts here; ShowWindow_splash2 only restarts it if it has stopped, e.g.
		// after LoadGameScene stopped it.
		m_JukeBox.clip = ARSound.Get("bgm/marma_title100bpm");
		m_JukeBox.loop = true;
		m_JukeBox.Play();
		if (null != m_CameraObject) {
		}
		if (null != m_UI3DCamera) {
			// The UI camera stays disabled so it never renders on its own; UI3DCameraRenderHero
			// enables it only around a manual Render call.
			m_UI3DCamera.enabled = false;
		}
		m_AmbientColor = RenderSettings.ambientLight;
		// Takes the first Canvas and EventSystem found; the window search, button dispatch and
		// waiting panel all work against these two objects.
		m_Canvas = FindObjectOfType<Canvas>();
		m_EventSystem = FindObjectOfType<EventSystem>();
		{ // Collect UIs
			// Only direct children of each group are collected, so a window panel nested deeper
			// cannot be opened by name.
			Transform tr = FindTransform(m_Canvas.transform, "pro_UI");
			for (int it=0; it<tr.childCount; it++) { m_ListUIWindow.Add (tr.GetChild(it)); }
			
			tr = FindTransform(m_Canvas.transform, "pro_pop_UI");
			for (int it=0; it<tr.childCount; it++) { m_ListUIWindow.Add (tr.GetChild(it)); }
			
			tr = FindTransform(m_Canvas.transform, "pro_talkbox");
			for (int it=0; it<tr.childCount; it++) { m_ListUIWindow.Add (tr.GetChild(it)); }
		}

		// @ Error Messsage
		m_MessageBox = FindWidget<Text>(m_Canvas.transform, "errormessage_text") as Text;
		Handheld.SetActivityIndicatorStyle( AndroidActivityIndicatorStyle.Large );
		Handheld.StopActivityIndicator();
		ARPGNetwork.GetManager();
		// @ 
		ReassembleLobbyCharacter( false );
		// Caching 
		m_ListWindowPrevious.Clear();
		// Restores the last chosen hero slot only when the key was written before; otherwise the
		// slot stays 0.
		if (PlayerPrefs.HasKey("SelectedHeroIndex")) { 
			m_SelectedHero = PlayerPrefs.GetInt("SelectedHeroIndex"); 
		}
		// @ Cash items
		m_ListCashItem[0] = new CashItem(77001);
		m_ListCashItem[1] = new CashItem(77002);

		// @ invisible setting
		var obj = GameObject.Find("pro_pop_UI/splash2");
		if (null != obj) {
			Transform trpanel = FindTransform(obj.transform, "Notice");
			trpanel.localScale = Vector3.zero;
		}
		
		// Determine Language Option
		OptionLanguage = SystemLanguage.Unknown;
		// First run (key missing reads as 0): the language window leads to the wifi check. Later
		// runs start the login download at once and go straight to the splash window.
		if (PlayerPrefs.GetInt(KEY_SETUP) < 1) {
			ChangeUIScene("warning_language", true, true);
		} else {
			StartCoroutine(DownloadCustomPacket());
			ReassembleLanguage();
			ChangeUIScene("splash2", true, true);
		}
		yield return null;
	}	

	/// <summary>
	/// Each frame handles the back key, applies any pending window switch and mirrors the latest
	/// network message into the error text.
	/// </summary>
	void Update() {
		if (Input.GetKeyUp (KeyCode.Escape)) {
			// Back navigation only works while a window is open and the game process is inactive;
			// when the back stack is empty the application quits.
			if (null != m_WindowPresent && ! m_Process01.gameObject.activeSelf) {
				if (! ReturnUIScene()) {
					Debug.Log ("Application.Quit : KeyCode.Escape");
					Application.Quit();
				}
			}
		}
		// Does nothing while no switch is pending; otherwise goes to the preserved next page if
		// the latest packet succeeded, else back to the page that was open.
		ApplyPreservedUIScene( ARPGNetwork.LatestPacketIsSucceeded );
		string LatestPacketMessage = ARPGNetwork.LatestPacketMessage;
		// Assigns only on change, so the Text component is not dirtied every frame.
		if (m_MessageBox.text != LatestPacketMessage ) {
			m_MessageBox.text = LatestPacketMessage;
		}
		
		// A null or empty message hides the error box by scale instead of deactivating it, so
		// Update can still write to it.
		if (null != ARPGNetwork.LatestPacketMessage && ARPGNetwork.LatestPacketMessage.Length > 0 ) {
			m_MessageBox.transform.localScale = Vector3.one;
		} else {
			m_MessageBox.transform.localScale = Vector3.zero;
		}
	}

	/// <summary>
	/// Renders the 3D character into the UI rectangle for the equip, skill and summon windows, once
	/// per repaint event.
	/// </summary>
	void OnGUI() {
		// OnGUI runs for several event types per frame; limiting it to Repaint keeps the camera
		// from rendering more than once.
		if (! Event.current.type.Equals(EventType.Repaint))
			return;

		// @ 2:0
		if (null != m_WindowPresent) {
			if (m_WindowPresent.name == "Equip_Info_UI") {
				UI3DCameraRenderHero("character", "", 0.0f, 0f, 0f, m_UI3DCameraRect);
			}
			
			if (m_WindowPresent.name == "Hero_Skill_UI") {
				UI3DCameraRenderHero("character", "", 0.0f, 0f, 0f, m_UI3DCameraRect);
			}
			
			if (m_WindowPresent.name == "Summon_Info_UI") {
				UI3DCameraRenderHero("character", "", 0.0f, 0f, 0f, m_UI3DCameraRect);
			}
		}
	}

	/// <summary>
	/// Case-sensitive match against the names collected in Start, so the "TouchWindow_" prefix must
	/// keep its capitals while the window part is lowercased.
	/// </summary>
	bool IsExistCoroutine(string name) { return m_ListMethodName.Contains(name); }
	/// <summary>
	/// Unity runs the named coroutine at once up to its first yield, so a ShowWindow_ or
	/// HideWindow_ routine sees m_WindowPresent as it is at the moment of the call; returns null
	/// when no such method was registered.
	/// </summary>
	Coroutine StartExistCoroutine(string name) {
		if (IsExistCoroutine (name)) { 
			return StartCoroutine (name);
		};
		return null;
	}

	// @ callback
	public void OnButtonClick() {
		var tr = m_EventSystem.currentSelectedGameObject;
		if (null == tr) return ;
		Transform rtr = tr.GetComponent<RectTransform> ();
		string path = string.Empty;
		// Builds the path from the leaf upward while ancestors carry a RectTransform, e.g.
		// btn_sell in row "5003" in "ScrollView" yields "…/ScrollView/5003/btn_sell/", always with
		// a trailing slash.
		do { path = rtr.name + "/" + path; rtr = rtr.parent; } while (null != rtr && null != rtr.GetComponent<RectTransform>());
		m_ButtonInputLatest = tr.transform;
		m_ButtonPathInputLatest = path;
		// The no-wifi quit button is handled before the busy check, so it quits even while a
		// request is in flight.
		if (null != m_ButtonInputLatest) {
			if (m_ButtonInputLatest.name == "btn_nowifi") {
				Debug.Log ("Application.Quit : warning_wifi_ui");
				Application.Quit();
			}

		}
		// While a request is running every other click is ignored, including the touch sound.
		if (ARPGNetwork.IsNetworkBusy ) return ;
		
		ARSound.Play(m_CameraObject.GetComponent<AudioSource>(), "Touch", 1f);
		// Closing any window reapplies the stored language first, which is how the language
		// toggles on the options window take effect.
		if ( m_ButtonInputLatest.name == "btn_close" ) { 
			ReassembleLanguage();
			ReturnUIScene(); 
		} else if( m_ButtonInputLatest.name == "btn_talkbox_lobby" ) {
			ShowLobbyTutorial( null, false );
		} else if (null != m_WindowPresent) {
			// The handler name is the window name lowercased after the prefix, e.g. window
			// "Ready_UI" maps to "TouchWindow_ready_ui".
			string method_name = "TouchWindow_" + ( m_WindowPresent.name as string ).ToLower() ;
			if( IsExistCoroutine( method_name )) {
				StartExistCoroutine(method_name);
			} else {
				Debug.Log("clicked : " + m_ButtonInputLatest.name + " [" + m_ButtonPathInputLatest + "]");
			}
		}
	}

	/// <summary>
	/// Clears the back stack before switching, so the new window becomes the root and the back key
	/// on it quits.
	/// </summary>
	public bool ResetUIScene(string uiScene) { 
		Debug.Log("SceneLobby03.ResetUIScene : " + uiScene); 
		m_ListWindowPrevious.Clear ();
		return ChangeUIScene (uiScene, false, true);
	}
	/// <summary>
	/// Turns off the current window and its parent group, runs its hide routine and leaves no
	/// current window and no back stack.
	/// </summary>
	public void CloseUIScene() {
		if (null != m_WindowPresent) {
			// Turn off previos window
			m_WindowPresent.gameObject.SetActive (false);
			// The parent group is turned off as well, so the group containing the window
			// disappears along with it.
			m_WindowPresent.parent.gameObject.SetActive (false);
			StartExistCoroutine("HideWindow_" + m_WindowPresent.name.ToLower());
			m_WindowPresent = null;
		}
		m_ListWindowPrevious.Clear ();
	}
	/// <summary>
	/// Returns false when there is nothing to go back to, which Update treats as a request to quit.
	/// </summary>
	private bool ReturnUIScene() {
		if (m_ListWindowPrevious.Count <= 0) { return false; }
		Debug.Log("SceneLobby03.ReturnUIScene : " + m_WindowPresent.name + " -> " + m_ListWindowPrevious[m_ListWindowPrevious.Count-1].name);
		if (null != m_WindowPresent) {
			// Turn off previos window
			ShowLobbyTutorial(null, false);
			m_WindowPresent.gameObject.SetActive (false);
			m_WindowPresent.parent.gameObject.SetActive (false);
			// The hide routine runs before m_WindowPresent is replaced, so it still finds widgets
			// in the window being closed.
			StartExistCoroutine("HideWindow_" + m_WindowPresent.name.ToLower());
		}
		// Pops the last saved window and reactivates its parent group before the window itself, so
		// the window ends up visible.
		m_WindowPresent = m_ListWindowPrevious[m_ListWindowPrevious.Count-1];
		m_ListWindowPrevious.RemoveAt (m_ListWindowPrevious.Count-1);
		// Turn on of current window
		m_WindowPresent.parent.gameObject.SetActive(true);
		m_WindowPresent.gameObject.SetActive(true);
		StartExistCoroutine("ShowWindow_" + m_WindowPresent.name.ToLower());
		return true;
	}
	/// <summary>
	/// Only records the target; the switch happens on the next Update through
	/// ApplyPreservedUIScene, depending on whether the latest packet succeeded.
	/// </summary>
	void PreserveChangeUIScene(string newPanelName) {
		Debug.Log("SceneLobby03.PreserveChangeUIScene : " + newPanelName);
		Transform newPanel = null;
		for (int it=0; it<m_ListUIWindow.Count; it++) {
			if (m_ListUIWindow[it].name != newPanelName) {
				continue;
			}
			newPanel = m_ListUIWindow[it];
			break;
		}
	
		// A name not in m_ListUIWindow leaves Next null while Prev is set, so a later success goes
		// through ChangeUIScene with null and only hides the current window.
		m_PreservedPageNext = newPanel;
		m_PreservedPagePrev = m_WindowPresent;
	}

	/// <summary>
	/// The val argument picks the destination: true goes to the preserved next page, false back to
	/// the page open when the switch was recorded.
	/// </summary>
	bool ApplyPreservedUIScene(bool val) {
		if (null == m_PreservedPageNext && null == m_PreservedPagePrev) {
			return true;
		}
		Debug.Log("SceneLobby03.ApplyPreservedUIScene : " + val);
		// The saved-page flag is true, so the current window is pushed onto the back stack in
		// either case.
		bool result = ChangeUIScene(((val)?m_PreservedPageNext:m_PreservedPagePrev), true);
		m_PreservedPageNext = null;
		m_PreservedPagePrev = null;
		return result;
	}
	/// <summary>
	/// Finds the window by exact name in m_ListUIWindow; a name not found is passed on as null,
	/// which only hides the current window.
	/// </summary>
	public bool ChangeUIScene(string newPanelName, bool bSavePrevPage = true, bool bTurnOffPrevPage = true) {
		Debug.Log("SceneLobby03.ChangeUIScene : " + newPanelName + "(" + bSavePrevPage + ")");
		Transform newPanel = null;
		for (int it=0; it<m_ListUIWindow.Count; it++) {
			if (null == m_ListUIWindow[it] || m_ListUIWindow[it].name != newPanelName) continue;
			newPanel = m_ListUIWindow[it];
			break;
		}

		return ChangeUIScene(newPanel, bSavePrevPage, bTurnOffPrevPage);
	}
	bool ChangeUIScene(Transform newPanel, bool bSavePrevPage = true, bool bTurnOffPrevPage = true) {
		// Asking for the window already shown changes nothing and returns false.
		if (null != m_WindowPresent && newPanel == m_WindowPresent) return false;

		if (null != m_WindowPresent) {
			// Turn off previos window
			if(bTurnOffPrevPage ) {
				m_WindowPresent.gameObject.SetActive (false);
				m_WindowPresent.parent.gameObject.SetActive (false);
			}
			if (bSavePrevPage) {
				m_ListWindowPrevious.Add (m_WindowPresent);
			}
			// The hide routine is started while m_WindowPresent still names the old window, so its
			// synchronous part works on the old window.
			StartExistCoroutine("HideWindow_" + m_WindowPresent.name.ToLower());
		}
		
		if (null != newPanel) {
			// Turn on of current window
			m_WindowPresent = newPanel;
			m_WindowPresent.parent.gameObject.SetActive(true);
			m_WindowPresent.gameObject.SetActive(true);
			StartExistCoroutine("ShowWindow_" + m_WindowPresent.name.ToLower());
			
		} else if(null != m_WindowPresent) {
			m_WindowPresent.gameObject.SetActive(false);
		}
		
		return true;
	}
	
	/// <summary>
	/// Same name lookup as ChangeUIScene but leaves m_WindowPresent and the back stack alone; used
	/// for overlays such as the talk box and the stage loading popups.
	/// </summary>
	public Transform PopupUIScene(string newPanelName, bool bShow) {
		Transform newPanel = null;
		for (int it=0; it<m_ListUIWindow.Count; it++) {
			if (null == m_ListUIWindow[it] || m_ListUIWindow[it].name != newPanelName) continue;
			newPanel = m_ListUIWindow[it];
			break;
		}
		return PopupUIScene(newPanel, bShow);
	}
	/// <summary>
	/// Always activates the parent group, then shows or hides the panel and runs its ShowWindow_ or
	/// HideWindow_ routine; a null panel is returned as is.
	/// </summary>
	Transform PopupUIScene(Transform newPanel, bool bShow) {
		if (null != newPanel) {
			// Turn on of current window
			newPanel.parent.gameObject.SetActive(true);
			newPanel.gameObject.SetActive(bShow);
			if (bShow) {
				StartExistCoroutine("ShowWindow_" + newPanel.name.ToLower());
			} else {
				StartExistCoroutine("HideWindow_" + newPanel.name.ToLower());
			}
			// Applied again after the routine's synchronous part has run, so the panel ends in the
			// requested state whatever that part did.
			newPanel.gameObject.SetActive (bShow);
		} 
		return newPanel;
	}

	// @ use UI from resources
	static Transform FindTransform( Transform p, string name ) {
		if( null == p ) return null;
		var trs = p.GetComponentsInChildren<Transform>(true);
		foreach( var tr in trs ) {
			if( tr.name == name ) {
				return tr;
			}
		}
		return null;
	}
	/// <summary>
	/// Searches m_WindowPresent, so it must only be called while a window is open.
	/// </summary>
	public Component FindWidget<T>(string name) { return FindWidget<T>(m_WindowPresent, name); }
	/// <summary>
	/// First looks for a component of type T under panel, inactive ones included, whose object name
	/// equals name. A path such as "slot_hero1/icon" never equals an object name, so it goes to the
	/// GameObject.Find fallback, which resolves slash paths but only among active objects.
	/// </summary>
	public Component FindWidget<T>(Transform panel, string name) {
		var comps = panel.GetComponentsInChildren(typeof(T),true);
		foreach( var comp in comps ) {
			if (comp.transform.name == name) {
				return comp;
			}
		}
		var obj = GameObject.Find(name);
		if (null != obj) {
			// The fallback takes the first T on the found object or its active children, so
			// FindWidget<Transform> returns the found object's own Transform.
			return obj.GetComponentInChildren(typeof(T));
		}
		return null;
	}
	/// <summary>
	/// Tries image_path first and the alternate path only if that load fails; with no texture the
	/// image is made fully transparent instead of showing a white box.
	/// </summary>
	static void ChangeIconImage( Transform p, string image_path, string alter_image_path = null ) {
		if (null == p ) return ;
		var rTexture = p.GetComponent<RawImage>() ;
		if (null == rTexture) return ;
		var t2dImage = ARResource.Load( image_path, typeof(Texture2D)) as Texture2D ;
		if( null == t2dImage && ! string.IsNullOrEmpty(alter_image_path) ) {
			t2dImage = ARResource.Load( alter_image_path, typeof(Texture2D)) as Texture2D ;
		}
		rTexture.texture = t2dImage;
		rTexture.color = (null != t2dImage)? Color.white: new Color(0f,0f,0f,0f);
	}
	/// <summary>
	/// Both paths are built from the row's icon_id, e.g. icon "sword01" tries
	/// "gui/_ui/pro_ui/OBJ_icon__sword01" and then "gui/_icon/sword01"; a class id with no row
	/// gives an empty icon.
	/// </summary>
	void ChangeIconImage( Transform p, int classid ) {
		if (null == p) return ;
		string icon_id = DB.GetDBString(classid, "icon_id");
		ChangeIconImage(p, "gui/_ui/pro_ui/OBJ_icon__" + icon_id, "gui/_icon/" + icon_id);
	}
	/// <summary>
	/// Looks the widget up by name or path in the current window; a missing widget makes the inner
	/// call return without change.
	/// </summary>
	void ChangeIconImage( string icon_name, int classid ) { ChangeIconImage( FindWidget<Transform>(icon_name) as Transform, classid); } 
	/// <summary>
	/// A null transform does nothing; otherwise its Text component receives the text.
	/// </summary>
	static void ChangeWidgetText( Transform p, string text ) {
		if (null == p ) return ;
		var txt = p.GetComponent<Text>() ;
		txt.text = (null != txt)? text: string.Empty;
	}
	void ChangeWidgetText( string widget_name, string text ) { ChangeWidgetText( FindWidget<Transform>(widget_name) as Transform, text); } 
	/// <summary>
	/// Writes the DB string for classid and db_field, e.g. field "name_en" for the English name.
	/// </summary>
	void ChangeWidgetDBText( Transform p, int classid, string db_field ) {
		if (null == p) return ;
		ChangeWidgetText( p, DB.GetDBString(classid, db_field) );
	}
	void ChangeWidgetDBText( string widget_name, int classid, string db_field ) { ChangeWidgetDBText( FindWidget<Transform>(widget_name) as Transform, classid, db_field); } 

	// @ Window Main Function
	IEnumerator ShowWindow_warning_1btn() {
		Text text = FindWidget<Text>("description") as Text;
		text.text = m_PopupText;
		yield return null;
	}
	/// <summary>
	/// Any click in the popup closes it; the callback runs after the return so it can open another
	/// window on top.
	/// </summary>
	IEnumerator TouchWindow_warning_1btn() {
		ReturnUIScene();
		if (null != m_PopUpOKDel) {
			m_PopUpOKDel();
		}
		yield return null;
	}
	IEnumerator ShowWindow_warning_language() {
		yield return null;
	}
	/// <summary>
	/// Each language button is checked separately against the busy flag; a click on anything else
	/// leaves next_scene false and the window stays.
	/// </summary>
	IEnumerator TouchWindow_warning_language() {
		bool next_scene = false;
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_korean") {
			PlayerPrefs.SetInt("LANGUAGE", (int)SystemLanguage.Korean);
			next_scene = true;
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_english") {
			PlayerPrefs.SetInt("LANGUAGE", (int)SystemLanguage.English);
			next_scene = true;
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_japanese") {
			PlayerPrefs.SetInt("LANGUAGE", (int)SystemLanguage.Japanese);
			next_scene = true;
		}
		// The one-frame yield lets the activity indicator appear before all canvas texts are
		// rewritten.
		if (next_scene) {
			Handheld.StartActivityIndicator();
			yield return null;
			ReassembleLanguage();
			// Saves the language window on the back stack, so the back key on the wifi window
			// returns to it.
			ChangeUIScene("warning_wifi_UI", true, true);
		}
		yield return null;
	}
	/// <summary>
	/// Without connectivity no request is sent and the window stays, leaving the retry and quit
	/// buttons to the player.
	/// </summary>
	IEnumerator ShowWindow_warning_wifi_ui() {
		Handheld.StartActivityIndicator();
		if (Application.internetReachability != NetworkReachability.NotReachable) {
			ARPGNetwork.SendPacket_GameServerURL();
			while(ARPGNetwork.IsNetworkBusy || m_DownloadingPacket) yield return null;
		}
		Handheld.StopActivityIndicator();
		if (Application.internetReachability != NetworkReachability.NotReachable) {
			if (ARPGNetwork.LatestPacketIsSucceeded) {
				// Setup counts as done only after the server URL request succeeds, so an offline
				// first launch shows the language window again next time.
				PlayerPrefs.SetInt(KEY_SETUP, 1);
				StartCoroutine(DownloadCustomPacket ());
				// Resets to splash2 so the setup windows drop off the back stack.
				ResetUIScene("splash2");
			}
		}
		yield return null;
	}
	/// <summary>
	/// Retry works only when connected and idle; after the URL request it starts the download,
	/// waits for it and a ping, and only then marks setup done.
	/// </summary>
	IEnumerator TouchWindow_warning_wifi_ui() {
		if (! ARPGNetwork.IsNetworkBusy && Application.internetReachability != NetworkReachability.NotReachable) {
			if (m_ButtonInputLatest.name == "btn_retrywifi") {
				Handheld.StartActivityIndicator();
				ShowWaitingPanel(true);
				ARPGNetwork.SendPacket_GameServerURL();
				while(ARPGNetwork.IsNetworkBusy || m_DownloadingPacket) yield return null;
				ShowWaitingPanel(false);
				Handheld.StopActivityIndicator();
				if (ARPGNetwork.LatestPacketIsSucceeded) {
					StartCoroutine(DownloadCustomPacket ());
					yield return null;
					yield return null;
					while(ARPGNetwork.IsNetworkBusy || m_DownloadingPacket ) yield return null;
					Handheld.StartActivityIndicator();
					ARPGNetwork.SendPacket_TestPing();
					while(ARPGNetwork.IsNetworkBusy || m_DownloadingPacket) yield return null;
					Handheld.StopActivityIndicator();
					PlayerPrefs.SetInt(KEY_SETUP, 1);
					ResetUIScene("splash2");
				}
			}
		}
		yield return null;
	}
	/// <summary>
	/// Slides the popup's direct children in from the screen edges for 1.5 s, then snaps them to
	/// their resting positions.
	/// </summary>
	IEnumerator ShowWindow_warning_review_ui() {
		List<WidgetPosition> listWidget = new List<WidgetPosition>();
		if (null != m_WindowPresent) {
			FindWidgetTransformList(m_WindowPresent.transform, 1, ref listWidget);
		}
		float timeStart = ARUtil.Seconds;
		while (ARUtil.Seconds - timeStart < 1.5f) {
			ShiftWidgetPosition (listWidget, ARUtil.Seconds - timeStart, 0.3f);
			yield return null;
		}
		// A time of 100 with ratio 1 gives a factor of 1, which places every widget exactly at its
		// recorded position.
		ShiftWidgetPosition (listWidget, 100, 1f);
	}
	IEnumerator TouchWindow_warning_review_ui() {
		if (m_ButtonInputLatest.name == "btn_gotoreview") {
			// Marks the review as given so the result window never prompts again, then opens the
			// store page.
			PlayerPrefs.SetInt(KEY_APPREVIEW, 1);
			GotoReviewApp();
			ReturnUIScene();
		}
		if (m_ButtonInputLatest.name == "btn_laterreview") {
			ReturnUIScene();
		}
		yield return null;
	}

	/// <summary>
	/// Fills the splash window: notice, DB subtitle, version, music, platform and
	/// progress-dependent buttons, then hides the main buttons until the login download has
	/// finished.
	/// </summary>
	IEnumerator ShowWindow_splash2() {
		var obj = GameObject.Find("pro_pop_UI/splash2");
		if (null != obj) {
			Transform trpanel = FindTransform(obj.transform, "Notice");
			// A notice of 5 characters or fewer, such as the initial "empty", keeps the panel
			// hidden.
			trpanel.localScale = ( m_TextNotice.Length > 5 )? Vector3.one : Vector3.zero;
			
			Transform tr = FindTransform(obj.transform, "NoticeText");
			Text text = tr.GetComponent<Text>();
			text.text = m_TextNotice;

			// sub-title
			Transform stpanel = FindTransform(obj.transform, "panel_title");
			Transform st_text = FindTransform(obj.transform, "subtitle_text");
			// Subtitle text comes from DB row 300001 in the current language; null or empty text
			// hides its panel.
			string subtitle = DB.GetDBString(300001, "text" + OptionLanguageSurfix );
			stpanel.localScale = ((null != subtitle) && (subtitle.Length > 0))? Vector3.one : Vector3.zero;
			st_text.GetComponent<Text>().text = (null != subtitle)? subtitle: string.Empty;
		}
		MyVersion = "Rev. " + ARPGNetwork.ReadVersion();
		// @music : Marma Story
		if( ! m_JukeBox.isPlaying ) {
			m_JukeBox.clip = ARSound.Get("bgm/marma_title100bpm");
			m_JukeBox.loop = true;
			m_JukeBox.Play();
		}

		// @ visible setting
		var btn_escape = FindWidget<RectTransform>("btn_escape") as RectTransform;
		if (null != btn_escape) {		
			// The escape button is hidden on iPhone and shown on every other platform.
			btn_escape.gameObject.SetActive (! (Application.platform == RuntimePlatform.IPhonePlayer) );
		}
		var rtr_btn1 = FindWidget<RectTransform>("btn_selectstage") as RectTransform;
		// The stage-select button appears only once StageMaxClassID is past 111010, and the
		// labyrinth button only past 111060.
		rtr_btn1.gameObject.SetActive( ARPGNetwork.StageMaxClassID > 111010 );
		var rtr_btn2 = FindWidget<RectTransform>("btn_labyrinth") as RectTransform;
		rtr_btn2.gameObject.SetActive( ARPGNetwork.StageMaxClassID > 111060 );

		// @ 
		ReassembleLobbyCharacter( false );

		var rtr = FindWidget<RectTransform>("btn_list") as RectTransform;
		var rtr2 = FindWidget<RectTransform>("Notice") as RectTransform;
		// Button list and notice stay inactive while the login download runs, so the player cannot
		// start before the server state is in.
		rtr.gameObject.SetActive(false);
		rtr2.gameObject.SetActive(false);
		ShowWaitingPanel(true);
		while(ARPGNetwork.IsNetworkBusy || m_DownloadingPacket) yield return null;
		ShowWaitingPanel(false);
		rtr.gameObject.SetActive(true);
		rtr2.gameObject.SetActive(true);
		// Checked again after waiting, because the login download can change StageMaxClassID.
		rtr_btn1.gameObject.SetActive( ARPGNetwork.StageMaxClassID > 111010 );
		rtr_btn2.gameObject.SetActive( ARPGNetwork.StageMaxClassID > 111060 );
		yield return null;
	}

	IEnumerator TouchWindow_splash2() {
		if (m_ButtonInputLatest.name == "Notice" && ! Application.isEditor) {
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_continue") {
			// If any part of the login download failed, loading scene 0 restarts the lobby so the
			// download runs again.
			if (! m_DownloadedSuccessfully) {
				Application.LoadLevel(0);
			} else {
				// @ Login
				int nowstage = ARPGNetwork.StageNowClassID;
				// @classid is smaller than 110000,"Zerodata", it change to 110000
				if (nowstage < 110000) {
					nowstage = 111010;
				}
				int selected_stageid = nowstage;
				// worldnumber and stagenumber are 1-based in the DB, so 1 is taken off to get the
				// indices GetStageClassID expects.
				m_SelectedWorldMapIndex = DB.GetDBInteger(selected_stageid, "worldnumber") - 1;
				m_SelectedStage = DB.GetDBInteger(selected_stageid, "stagenumber") - 1;
				StartNewStage(); 
			}
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_selectstage") {
			if (! m_DownloadedSuccessfully) {
				Application.LoadLevel(0);
			} else {
				ChangeUIScene("map_UI", true, true);
			}
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_labyrinth") {
			if (! m_DownloadedSuccessfully) {
				Application.LoadLevel(0);
			} else {
				ChangeUIScene("ready_labyrinth_UI");
			}
		}
		// Options stay available even if the download failed, unlike the three game buttons above.
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_options") {
			ChangeUIScene("options_UI", true, true);
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_escape") {
			Debug.Log ("Application.Quit : splash2");
			Application.Quit ();
		}
		yield return null;
	}

	/// <summary>
	/// Adds "?" to the version when the license check has not validated, and sets the language
	/// toggle to match OptionLanguage.
	/// </summary>
	IEnumerator ShowWindow_options_ui() {
		MyVersion = "Rev. " + ARPGNetwork.ReadVersion() + ((CheckAndroidLVL.IsValidated == true) ? string.Empty : "?");
		Text rev_text = FindWidget<Text>("revision_text") as Text;
		if (null != rev_text) { rev_text.text = MyVersion; }
		// @language Radio-box setting
		Toggle toggle_kr = FindWidget<Toggle>("toggle_korean") as Toggle;
		Toggle toggle_en = FindWidget<Toggle>("toggle_english") as Toggle;
		Toggle toggle_jp = FindWidget<Toggle>("toggle_japanese") as Toggle;
		// Korean and Japanese have their own toggle; every other language, Unknown included, turns
		// on the English toggle.
		switch (OptionLanguage) {
		case SystemLanguage.Korean: toggle_kr.isOn = true; break;
		case SystemLanguage.Japanese: toggle_jp.isOn = true; break;
		default: toggle_en.isOn = true; break;
		}
		yield return null;
	}

	IEnumerator TouchWindow_options_ui() {
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_credits") {
			ChangeUIScene("credits_UI", true, true);
		}
		
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_gotoreview") {
			// The review popup overlays options without turning them off and saves options on the
			// back stack, so closing it returns here.
			ChangeUIScene("warning_review_UI", true, false);
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "toggle_music") {
			var toggle = FindWidget<Toggle>(m_ButtonInputLatest.name) as Toggle;
			// Music on gives volume 0.8, off gives silence; the setting is not stored in
			// PlayerPrefs.
			m_JukeBox.volume = ( toggle.isOn )?0.8f:0.0f;
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "toggle_korean") {
			var toggle = FindWidget<Toggle>(m_ButtonInputLatest.name) as Toggle;
			// Only the stored preference changes here; the texts are rewritten when the window is
			// closed through btn_close.
			PlayerPrefs.SetInt("LANGUAGE", (int)SystemLanguage.Korean );
			// Pressing a toggle that was already on would switch it off, so it is forced back on
			// to keep one language selected.
			if (! toggle.isOn) { toggle.isOn = true; }
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "toggle_english") {
			var toggle = FindWidget<Toggle>(m_ButtonInputLatest.name) as Toggle;
			PlayerPrefs.SetInt("LANGUAGE", (int)SystemLanguage.English );
			if (! toggle.isOn) { toggle.isOn = true; }
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "toggle_japanese") {
			var toggle = FindWidget<Toggle>(m_ButtonInputLatest.name) as Toggle;
			PlayerPrefs.SetInt("LANGUAGE", (int)SystemLanguage.Japanese );
			if (! toggle.isOn) { toggle.isOn = true; }
		}
		yield return null;
	}

	/// <summary>
	/// Redraws the labyrinth party screen: entrance buttons by progress, then one row per hero and
	/// per summon with party mark, icon, level, name and experience bar.
	/// </summary>
	void ReassembleReadyLabyrinthUI() {
		var btn2 = FindWidget<RectTransform>("btn_labyrinth2") as RectTransform;
		if (null != btn2) {
			// Each further labyrinth entrance appears only past its StageMaxClassID threshold;
			// hidden ones are scaled to zero rather than deactivated.
			btn2.localScale = (ARPGNetwork.StageMaxClassID > 112090)? Vector3.one : Vector3.zero;
		}
		var btn3 = FindWidget<RectTransform>("btn_labyrinth3") as RectTransform;
		if (null != btn3) {
			btn3.localScale = (ARPGNetwork.StageMaxClassID > 113070)? Vector3.one : Vector3.zero;
		}
		var btn4 = FindWidget<RectTransform>("btn_labyrinth4") as RectTransform;
		if (null != btn4) {
			btn4.localScale = (ARPGNetwork.StageMaxClassID > 114070)? Vector3.one : Vector3.zero;
		}
		
		// Rows are named hero1, hero2 … in list order, so the row count in the window must cover
		// the hero list.
		List<int> heroes = ARPGNetwork.GetHeroCharacterList();
		for(var it=0; it<heroes.Count; it++) {
			int classid = heroes[it];
			var equip = FindWidget<RectTransform>( "hero" + (it+1) + "/selected" ) as RectTransform ;
			bool bAnswerForHero1 = false;
			bool bAnswerForWiseman = false;
			// Both flags are false, so bGuard is just party membership and the icon always uses
			// classid.
			bool bGuard = ( bAnswerForWiseman || ( ! bAnswerForHero1 && ARPGNetwork.IsPartyMember( classid ) ) );
			equip.localScale = (bGuard)? Vector3.one: Vector3.zero;
			ChangeIconImage("hero" + (it+1) + "/icon", ( ! bAnswerForHero1 || bAnswerForWiseman)? classid: 0);

			var listitem = ARPGNetwork.GetCharacter( classid );
			ChangeWidgetText( FindWidget<Transform>("hero" + (it+1) + "/level_text") as Transform, (null != listitem)? listitem.level.ToString(): string.Empty);
			ChangeWidgetDBText( FindWidget<Transform>("hero" + (it+1) + "/name_text") as Transform, classid, "name" + OptionLanguageSurfix);
			var hero = ARPGNetwork.GetCharacter(classid);
			// Fraction of the way to the next level, e.g. experience 150 between levels at 100 and
			// 300 gives 50/200 = 0.25; Max(1, …) keeps the divisor above zero when both thresholds
			// match.
			float fac = (float)(hero.experience - hero.exp_present_level) / (float)Mathf.Max(1,(hero.exp_next_level - hero.exp_present_level));
			var exp_slider1 = FindWidget<Slider>("hero" + (it+1) + "/exp_slider") as Slider;
			if (null != exp_slider1) {
				exp_slider1.value = fac;
			}
		}

		// Summons use the same row layout under the names summon1, summon2 …
		List<int> summons = ARPGNetwork.GetSummonCharacterList();
		for(var it=0; it<summons.Count; it++) {
			int classid = summons[it];
			var equip = FindWidget<RectTransform>( "summon" + (it+1) + "/selected" ) as RectTransform ;
			equip.localScale = ARPGNetwork.IsPartyMember( classid )? Vector3.one: Vector3.zero;
			ChangeIconImage("summon" + (it+1) + "/icon", classid);
			var summon = ARPGNetwork.GetCharacter( classid );
			ChangeWidgetText( FindWidget<Transform>("summon" + (it+1) + "/level_text") as Transform, (null != summon)? summon.level.ToString(): string.Empty);
			ChangeWidgetDBText( FindWidget<Transform>("summon" + (it+1) + "/name_text") as Transform, classid, "name" + OptionLanguageSurfix);
			var cs2 = ARPGNetwork.GetCharacter(classid);
			float fac = (float)(cs2.experience - cs2.exp_present_level) / (float)Mathf.Max(1,(cs2.exp_next_level - cs2.exp_present_level));
			var exp_slider = FindWidget<Slider>("summon" + (it+1) + "/exp_slider") as Slider;
			if (null != exp_slider) {
				exp_slider.value = fac;
			}
		}
	}

	/// <summary>
	/// Redraws the party first so the slide-in animation moves widgets that already hold their
	/// final content.
	/// </summary>
	IEnumerator ShowWindow_ready_labyrinth_ui() {
		ReassembleReadyLabyrinthUI();
		List<WidgetPosition> listWidget = new List<WidgetPosition>();
		if (null != m_WindowPresent) {
			FindWidgetTransformList(m_WindowPresent.transform, 1, ref listWidget);
		}
		float timeStart = ARUtil.Seconds;
		while (ARUtil.Seconds - timeStart < 1.5f) {
			ShiftWidgetPosition (listWidget, ARUtil.Seconds - timeStart, 0.3f);
			yield return null;
		}
		ShiftWidgetPosition (listWidget, 100, 1f);
	}

	/// <summary>
	/// A hero or summon row click changes party membership and redraws at once; entrance buttons
	/// start the labyrinth stage by fixed class id.
	/// </summary>
	IEnumerator TouchWindow_ready_labyrinth_ui() {
		List<int> hero_list = ARPGNetwork.GetHeroCharacterList ();
		for (int it=0; it<hero_list.Count; it++) {
			// Matches by prefix, so a click on any child of "hero2" such as its icon counts as a
			// click on that row.
			if (! m_ButtonInputLatest.name.StartsWith ("hero" + (it+1))) continue;
			int classid = hero_list[it];
			ARPGNetwork.SwapPartyHero(classid);
			ReassembleReadyLabyrinthUI ();
			break;
		}
		List<int> summon_list = ARPGNetwork.GetSummonCharacterList ();
		for (int it=0; it<summon_list.Count; it++) {
			if (! m_ButtonInputLatest.name.StartsWith ("summon" + (it+1))) continue;
			int classid = summon_list[it];
			ARPGNetwork.SwapPartySummon(classid);
			ReassembleReadyLabyrinthUI ();
			break;
		}
		// A labyrinth starts only with at least one hero; StartNewStage stores the class id in
		// m_SelectedStage and skips the progress check.
		if (m_ButtonInputLatest.name == "btn_labyrinth1" &&
		    ARPGNetwork.GetHeroCharacterList().Count > 0) {
			StartNewStage( 111500 );
		}
		if (m_ButtonInputLatest.name == "btn_labyrinth2" &&
		    ARPGNetwork.GetHeroCharacterList().Count > 0) {
			StartNewStage( 111650 );
		}
		if (m_ButtonInputLatest.name == "btn_labyrinth3" &&
		    ARPGNetwork.GetHeroCharacterList().Count > 0) {
			StartNewStage( 112500 );
		}
		if (m_ButtonInputLatest.name == "btn_labyrinth4" &&
		    ARPGNetwork.GetHeroCharacterList().Count > 0) {
			StartNewStage( 112740 );
		}
		yield return null;
	}

	// @ 
	IEnumerator ShowWindow_map_ui() {
		// Progress below 110000 is treated as the first stage, 111010, for the markers and chapter
		// text below.
		int nowstage = ARPGNetwork.StageNowClassID;
		// @classid is smaller than 110000,"Zerodata", it change to 110000
		if (nowstage < 110000) {
			nowstage = 111010;
		}
		
		// @ Scroll setting
		int worldindex = DB.GetDBInteger(ARPGNetwork.StageMaxClassID, "worldnumber");
		Transform panel = FindTransform(m_Canvas.transform, "map_UI");
		Transform scrollview = FindTransform( panel, "ScrollView");
		Transform continental = FindTransform( scrollview, "" + worldindex);
		scrollview.localPosition = - continental.localPosition;

		// @ point images
		RawImage point_a = FindWidget<RawImage>("point_a") as RawImage;
		RawImage point_b = FindWidget<RawImage>("point_b") as RawImage;
		RawImage point_c = FindWidget<RawImage>("point_c") as RawImage;

		// @ Locked/Unlocked Setting
		Vector3 pos = Vector3.zero;
		// Walks the 4 × 10 stage markers named point_1-1 to point_4-10; a marker is active only
		// when the current stage has reached that stage's difficulty-0 class id.
		for (int _mapIndex = 0; _mapIndex<4; _mapIndex++) {
			for (int it=0; it<10; it++) {
				string name = "point_" + ( _mapIndex + 1 ) + "-" + (it+1);
				// @point image   1-1~1-10, 2-1~2-10, ...
				int selected_stageid = ARPGNetwork.GetStageClassID(_mapIndex, it, 0);
				Transform tr = FindTransform( m_WindowPresent, name );
				tr.gameObject.SetActive( nowstage >= selected_stageid );
				RawImage point_img = FindWidget<RawImage>(name) as RawImage;
				// The current stage's marker takes point_c's texture and is also the position
				// remembered for the progress pointer.
				if (ARPGNetwork.StageIDTOClassID(nowstage) == selected_stageid) {
					RectTransform img = tr.gameObject.GetComponent<RectTransform>();
					// Raises the pointer position by 10% of the marker height above its centre.
					pos = new Vector3(tr.position.x, tr.position.y + img.sizeDelta.y * 0.1f, tr.position.z) ;
					point_img.texture = point_c.texture;
					for (int child_it=0; child_it<point_img.transform.childCount; child_it++) {
						RawImage child_img = point_img.transform.GetChild(child_it).GetComponent<RawImage>();
						if (null == child_img) continue;
						child_img.texture = point_c.texture;
					}
				} else {
					// Markers cleared at difficulty 1 or above use point_a's texture, all others
					// point_b's; child images repeat the parent texture.
					int difficulty = ARPGNetwork.GetQuestDifficultyMax(selected_stageid);
					Texture tex = (difficulty >= 1 && null != point_a)? point_a.texture: point_b.texture;
					point_img.texture = tex;
					for (int child_it=0; child_it<point_img.transform.childCount; child_it++) {
						RawImage child_img = point_img.transform.GetChild(child_it).GetComponent<RawImage>();
						if (null == child_img) continue;
						child_img.texture = tex;
					}
				}
			}
		}
		// The pointer is moved to the current stage but scaled to zero, so it stays hidden on this
		// map.
		Transform tr1 = FindTransform( m_WindowPresent, "progress_pointer");
		tr1.position = pos;
		tr1.localScale = Vector3.zero;
		
		// @ Worldmap info Setting
		tr1 = FindTransform(m_Canvas.transform, "map_UI");
		Text text = FindTransform(tr1, "chapter_info").GetComponent<Text>();
		int world_index = DB.GetDBInteger(nowstage, "worldnumber");
		int stage_index = DB.GetDBInteger(nowstage, "stagenumber");
		// Title reads "Chapter W-S. name", e.g. world 2 stage 3 gives stage count 13, title text
		// row 410013 and description row 411013.
		text.text = "Chapter " + world_index + "-" + stage_index +
			". " + DB.GetDBString(410000 + GetStageCount(nowstage), "text" + OptionLanguageSurfix);
		// Difficulty 0 adds a blank line and every other value adds "[HARD]", so the description
		// always begins on the third line.
		switch (m_SelectedDifficulty) {
		case 0: text.text += "\n"; break;
		case 1: default: text.text += "\n[HARD]"; break;
		}
		text.text += "\n" + DB.GetDBString(411000 + GetStageCount(nowstage), "text" + OptionLanguageSurfix);
		yield return null;
	}

	/// <summary>
	/// Lowers the requested difficulty one step at a time until that stage row exists in the DB and
	/// does not exceed StageMaxClassID. E.g. 2 with no row at 2 but an unlocked row at 1 gives 1.
	/// The loop ends at 0 without checking, so 0 is the floor, and a negative input is returned
	/// unchanged.
	/// </summary>
	public static int AdjustDifficulty( ARDBAccess2 DB, int worldindex, int stageindex, int selected_difficulty ) {
		for (; selected_difficulty>0; selected_difficulty--) {
			int selected_stageid = ARPGNetwork.GetStageClassID(worldindex, stageindex, selected_difficulty);
			if (DB.IsExist( selected_stageid )) {
				if (ARPGNetwork.StageMaxClassID >= selected_stageid) { // Adjust missing difficulty
					break;
				}
			}
		}				
		return selected_difficulty;
	}
	/// <summary>
	/// Applies the stage's party limits from the limit_hero and limit_summon fields, ";"-separated
	/// class id lists.
	/// </summary>
	public void AdjustParty(int selected_stageid ) {
		var hero_list = DB.GetDBMultiInteger(selected_stageid,"limit_hero", ";");
		// A stage with no hero limit leaves the current heroes as they are.
		if (null != hero_list && hero_list.Length > 0) {
			ARPGNetwork.SetPartyHero(hero_list);
		}
		
		var summon_list = DB.GetDBMultiInteger(selected_stageid,"limit_summon", ";");
		// No summon list clears the summon party; one or two ids set it exactly; more than two are
		// treated as an allowed set.
		if (null == summon_list || summon_list.Length <= 0) {
			ARPGNetwork.SetPartySummon(new int[0]);
		} else if (null != summon_list && summon_list.Length <= 2) {
			ARPGNetwork.SetPartySummon(summon_list);
		} else {
			// Checks party summon slots 0 to 3 and passes each id not in the allowed set to
			// SwapPartySummon.
			for (int it=0; it<4; it++) {
				int classid = ARPGNetwork.GetPartySummon(it);
				if (! Contains<int>(summon_list, classid)) {
					ARPGNetwork.SwapPartySummon(classid);
				}
			}
		}
	}

	// @ 
	IEnumerator TouchWindow_map_ui() {
		// Handles the map: close, jump to the current stage, the fixed labyrinth markers, and
		// otherwise a stage marker chosen by name.
		if (m_ButtonInputLatest.name == "btn_close") {
			ReturnUIScene();
		} 
		else if (m_ButtonInputLatest.name == "btn_startinstantly") { // @ shortcut to current stage
			int nowstage = ARPGNetwork.StageNowClassID;
			// @classid is smaller than 110000,"Zerodata", it change to 110000
			if (nowstage < 110000) {
				nowstage = 111010;
			}
			int selected_stageid = nowstage;
			// Stores the stage class id itself in m_SelectedStage, not an index, before the ready
			// window reads it.
			m_SelectedStage = selected_stageid; 
			AdjustParty( selected_stageid );
			ChangeUIScene("Ready_UI");
		}
		else if (m_ButtonInputLatest.name == "point_labyrinth_forest") {
			// Each labyrinth marker selects a fixed stage class id, applies its party limits and
			// opens the labyrinth party window.
			int selected_stageid = 111500;
			m_SelectedStage = selected_stageid; 
			AdjustParty( selected_stageid );
			ChangeUIScene("ready_labyrinth_UI");
		}
		else if (m_ButtonInputLatest.name == "point_labyrinth_winter") {
			int selected_stageid = 111650;
			m_SelectedStage = selected_stageid; 
			AdjustParty( selected_stageid );
			ChangeUIScene("ready_labyrinth_UI");
		}
		else if (m_ButtonInputLatest.name == "point_labyrinth_forest2") {
			int selected_stageid = 112500;
			m_SelectedStage = selected_stageid; 
			AdjustParty( selected_stageid );
			ChangeUIScene("ready_labyrinth_UI");
		}
		else if (m_ButtonInputLatest.name == "point_labyrinth_ebon") {
			int selected_stageid = 112740;
			m_SelectedStage = selected_stageid; 
			AdjustParty( selected_stageid );
			ChangeUIScene("ready_labyrinth_UI");
		}
		else {
			// @ shortcut to select stage
			int nowstage = ARPGNetwork.StageNowClassID;
			// @classid is smaller than 110000,"Zerodata", it change to 110000
			if (nowstage < 110000) {
				nowstage = 111010;
			}
			// Tries all 40 marker names; index i maps to world i/10 and stage i%10, e.g.
			// "point_2-3" is i = 12, world index 1, stage index 2.
			for (int _mapIndex = 0; _mapIndex<40; _mapIndex++) {
				string name = "point_" + ( _mapIndex / 10 + 1 ) + "-" + (_mapIndex % 10 + 1);
				if (m_ButtonInputLatest.name == name) {
					int selected_stageid = ARPGNetwork.GetStageClassID(_mapIndex/10, _mapIndex%10, 0);
					// A marker beyond the current progress is ignored, so a locked stage cannot be
					// opened.
					if (nowstage < selected_stageid) {
						continue;
					}
					m_SelectedWorldMapIndex = _mapIndex / 10;
					m_SelectedStage = _mapIndex % 10; 
					// Keeps the difficulty chosen earlier if that difficulty exists and is
					// unlocked for the new stage, else lowers it.
					m_SelectedDifficulty = AdjustDifficulty(DB, m_SelectedWorldMapIndex, m_SelectedStage, m_SelectedDifficulty);
					AdjustParty( selected_stageid );
					ChangeUIScene("Ready_UI", true, true);
					break;
				}
			}
		}
		yield return null;
	}

	// @ 
	IEnumerator ShowWindow_popup_mapevent_ui() {
		// Writes the same chapter heading and description as the map window into the stage-loading
		// popup, based on the current stage.
		int nowstage = ARPGNetwork.StageNowClassID;
		// @classid is smaller than 110000,"Zerodata", it change to 110000
		if (nowstage < 110000) {
			nowstage = 111010;
		}
		// @ Worldmap info Setting
		var tr = FindTransform(m_Canvas.transform, "popup_mapevent_UI");
		var text = FindTransform(tr, "chapter_info").GetComponent<Text>();
		int world_index = DB.GetDBInteger(nowstage, "worldnumber");
		int stage_index = DB.GetDBInteger(nowstage, "stagenumber");
		text.text = "Chapter " + world_index + "-" + stage_index + 
			". " + DB.GetDBString(410000 + GetStageCount(nowstage), "text" + OptionLanguageSurfix);
		switch (m_SelectedDifficulty) {
		case 0: text.text += "\n"; break;
		case 1: default: text.text += "\n[HARD]"; break;
		}
		text.text += "\n" + DB.GetDBString(411000 + GetStageCount(nowstage), "text" + OptionLanguageSurfix);
		yield return null;
	}
	/// <summary>
	/// Plays the stage prologue: an optional background prefab and up to three lines of story text
	/// that fade in over 12 s, then everything is cleared.
	/// </summary>
	IEnumerator ShowWindow_prologue_cutscene_ui() {
		int nowstage = ARPGNetwork.StageNowClassID;
		if (! DB.IsExist(nowstage)) { yield break; }
		// The prologue field is ";"-separated: element 0 names a prefab under "Cutscene/", element
		// 1 is the DB row holding the story text.
		string[] cutscene_prefab = DB.GetDBMultiString(nowstage, "prologue", ";");
		GameObject event_bg = null;
		var origin = ARResource.Load("Cutscene/" + cutscene_prefab[0], typeof(GameObject)) as GameObject;
		if (null != origin) {
			event_bg = Instantiate(origin) as GameObject;
		}

		// @ Worldmap info Setting
		Transform tr = FindTransform(m_Canvas.transform, "prologue_cutscene_UI");
		var bg_tex = tr.GetComponent<RawImage>();
		bg_tex.color = new Color(0,0,0,1);
		Text text1 = FindTransform(tr, "text1").GetComponent<Text>();
		Text text2 = FindTransform(tr, "text2").GetComponent<Text>();
		Text text3 = FindTransform(tr, "text3").GetComponent<Text>();
		// A text id of 0 or less skips the timed fade loop entirely and goes straight to the
		// cleanup.
		int story_event_text_id = System.Convert.ToInt32( cutscene_prefab[1] );
		// The text row holds up to three ";"-separated lines; missing lines are left empty.
		string[] story_text = DB.GetDBMultiString(story_event_text_id, "text" + OptionLanguageSurfix, ";");
		text1.text = (null != story_text && story_text.Length > 0)? story_text[0]: string.Empty;
		text2.text = (null != story_text && story_text.Length > 1)? story_text[1]: string.Empty;
		text3.text = (null != story_text && story_text.Length > 2)? story_text[2]: string.Empty;
		
		float timeStart = ARUtil.Seconds;
		while (ARUtil.Seconds - timeStart < 12f && story_event_text_id > 0) {
			float fac = (ARUtil.Seconds - timeStart);
			// The background reaches full fade after 0.5 s: with a prefab it goes from opaque
			// black to transparent, without one from black to white.
			float alpha = Mathf.Clamp01(2 * (ARUtil.Seconds - timeStart));
			bg_tex.color = (null != event_bg)? new Color(0,0,0,1-alpha): new Color(alpha, alpha, alpha, 1);
			// Lines appear one after another, fading in during seconds 1–2, 4–5 and 6–7 of the
			// cutscene.
			text1.color = new Color(1,1,1, Mathf.Clamp01(fac - 1));
			text2.color = new Color(1,1,1, Mathf.Clamp01(fac - 4));
			text3.color = new Color(1,1,1, Mathf.Clamp01(fac - 6));
			yield return null;
		}
		// After the loop the lines are made transparent and the prefab is destroyed, so nothing
		// remains when the popup is closed.
		text1.color = new Color(1,1,1,0);
		text2.color = new Color(1,1,1,0);
		text3.color = new Color(1,1,1,0);
		if (null != event_bg) {
			Destroy (event_bg);
		}
		yield return null;
	}
	/// <summary>
	/// Same sequence as the prologue, driven by the stage's epilogue field.
	/// </summary>
	IEnumerator ShowWindow_epilogue_cutscene_ui() {
		int nowstage = ARPGNetwork.StageNowClassID;
		if (! DB.IsExist(nowstage)) { yield break; }
		string[] cutscene_prefab = DB.GetDBMultiString(nowstage, "epilogue", ";");
		GameObject event_bg = null;
		var origin = ARResource.Load("Cutscene/" + cutscene_prefab[0], typeof(GameObject)) as GameObject;
		if (null != origin) {
			event_bg = Instantiate(origin) as GameObject;
		}
		
		// @ Worldmap info Setting
		Transform tr = FindTransform(m_Canvas.transform, "epilogue_cutscene_UI");
		var bg_tex = tr.GetComponent<RawImage>();
		bg_tex.color = new Color(0,0,0,1);
		Text text1 = FindTransform(tr, "text1").GetComponent<Text>();
		Text text2 = FindTransform(tr, "text2").GetComponent<Text>();
		Text text3 = FindTransform(tr, "text3").GetComponent<Text>();
		int story_event_text_id = System.Convert.ToInt32( cutscene_prefab[1] );
		string[] story_text = DB.GetDBMultiString(story_event_text_id, "text" + OptionLanguageSurfix, ";");
		text1.text = (null != story_text && story_text.Length > 0)? story_text[0]: string.Empty;
		text2.text = (null != story_text && story_text.Length > 1)? story_text[1]: string.Empty;
		text3.text = (null != story_text && story_text.Length > 2)? story_text[2]: string.Empty;
		
		float timeStart = ARUtil.Seconds;
		while (ARUtil.Seconds - timeStart < 12f && story_event_text_id > 0) {
			float fac = (ARUtil.Seconds - timeStart);
			float alpha = Mathf.Clamp01(2 * (ARUtil.Seconds - timeStart));
			bg_tex.color = (null != event_bg)? new Color(0,0,0,1-alpha): new Color(alpha, alpha, alpha, 1);
			text1.color = new Color(1,1,1, Mathf.Clamp01(fac - 1));
			text2.color = new Color(1,1,1, Mathf.Clamp01(fac - 4));
			text3.color = new Color(1,1,1, Mathf.Clamp01(fac - 6));
			yield return null;
		}
		text1.color = new Color(1,1,1,0);
		text2.color = new Color(1,1,1,0);
		text3.color = new Color(1,1,1,0);
		if (null != event_bg) {
			Destroy (event_bg);
		}
		yield return null;
	}

	/// <summary>
	/// Fills the ready window from the selected world, stage and difficulty, and fills the two hero
	/// and two summon slots from the current party.
	/// </summary>
	void ReassembleReadyUI() {
		// m_SelectedDifficulty should already be settled by AdjustDifficulty, since a missing row
		// yields empty text.
		int selectstageclassid = ARPGNetwork.GetStageClassID(m_SelectedWorldMapIndex, m_SelectedStage, m_SelectedDifficulty);

		// @ quest name/description
		Text text = FindWidget<Text>("stage_name_text") as Text;
		// @ xxxx->y-z
		int world_index = DB.GetDBInteger(selectstageclassid, "worldnumber");
		int stage_index = DB.GetDBInteger(selectstageclassid, "stagenumber");
		text.text = "" + world_index + "-" + stage_index +
			". " + DB.GetDBString(410000 + GetStageCount(selectstageclassid), "text" + OptionLanguageSurfix);
		// Unlike the map window, difficulty 0 adds nothing here and every other value appends "
		// [HARD]".
		switch (m_SelectedDifficulty) {
		case 0: break;
		case 1: default:  text.text += " [HARD]"; break;
		}
		text = FindWidget<Text>("stage_description_text") as Text;
		text.text = DB.GetDBString(411000 + GetStageCount(selectstageclassid), "text" + OptionLanguageSurfix) ;

		// @ setup hero icon/level
		ChangeIconImage( FindWidget<Transform>("slot_hero1/icon") as Transform, ARPGNetwork.GetPartyHero(0) );
		var cs1 = ARPGNetwork.GetCharacter(ARPGNetwork.GetPartyHero(0));
		ChangeWidgetText( FindWidget<Transform>("slot_hero1/level_text") as Transform, (null != cs1)? cs1.level.ToString(): string.Empty);
		ChangeWidgetDBText( FindWidget<Transform>("slot_hero1/name_text") as Transform, ARPGNetwork.GetPartyHero(0), "name" + OptionLanguageSurfix);

		ChangeIconImage( FindWidget<Transform>("slot_hero2/icon") as Transform, ARPGNetwork.GetPartyHero(1) );
		var cs2 = ARPGNetwork.GetCharacter(ARPGNetwork.GetPartyHero(1));
		ChangeWidgetText( FindWidget<Transform>("slot_hero2/level_text") as Transform, (null != cs2)? cs2.level.ToString(): string.Empty);
		ChangeWidgetDBText( FindWidget<Transform>("slot_hero2/name_text") as Transform, ARPGNetwork.GetPartyHero(1), "name" + OptionLanguageSurfix);

		ChangeIconImage( FindWidget<Transform>("slot_summon1/icon") as Transform, ARPGNetwork.GetPartySummon(0) );
		var cs3 = ARPGNetwork.GetCharacter(ARPGNetwork.GetPartySummon(0));
		ChangeWidgetText( FindWidget<Transform>("slot_summon1/level_text") as Transform, (null != cs3)? cs3.level.ToString(): string.Empty);
		ChangeWidgetDBText( FindWidget<Transform>("slot_summon1/name_text") as Transform, ARPGNetwork.GetPartySummon(0), "name" + OptionLanguageSurfix);

		ChangeIconImage( FindWidget<Transform>("slot_summon2/icon") as Transform, ARPGNetwork.GetPartySummon(1) );
		var cs4 = ARPGNetwork.GetCharacter(ARPGNetwork.GetPartySummon(1));
		ChangeWidgetText( FindWidget<Transform>("slot_summon2/level_text") as Transform, (null != cs4)? cs4.level.ToString(): string.Empty);
		ChangeWidgetDBText( FindWidget<Transform>("slot_summon2/name_text") as Transform, ARPGNetwork.GetPartySummon(1), "name" + OptionLanguageSurfix);
	}
	IEnumerator ShowWindow_ready_ui() {
		// @ Difficult mode set
		m_SelectedDifficulty = AdjustDifficulty(DB, m_SelectedWorldMapIndex, m_SelectedStage, m_SelectedDifficulty);
		ReassembleReadyUI();
		List<WidgetPosition> listWidget = new List<WidgetPosition>();
		if (null != m_WindowPresent) {
			FindWidgetTransformList(m_WindowPresent.transform, 1, ref listWidget);
		}
		float timeStart = ARUtil.Seconds;
		while (ARUtil.Seconds - timeStart < 1.5f) {
			ShiftWidgetPosition (listWidget, ARUtil.Seconds - timeStart, 0.3f);
			yield return null;
		}
		ShiftWidgetPosition (listWidget, 100, 1f);
	}
	/// <summary>
	/// Toggles shop items, opens hero and summon detail windows for filled slots, cycles difficulty
	/// and starts the stage.
	/// </summary>
	IEnumerator TouchWindow_ready_ui() {
		if (m_ButtonInputLatest.name == "cashitem_buff1") {
			// Each click flips the item's check mark and shows its description in the current
			// language.
			m_ListCashItem[0].Checked = !m_ListCashItem[0].Checked;
			RawImage sel = FindWidget<RawImage>("cashitem_buff1/selected") as RawImage;
			if (null != sel) {
				sel.rectTransform.localScale = (m_ListCashItem[0].Checked)? Vector3.one : Vector3.zero;
			}
			Text text = FindWidget<Text>("deco_text") as Text;
			text.text = DB.GetDBString(m_ListCashItem[0].ClassID, "description" + OptionLanguageSurfix);
		}
		
		if (m_ButtonInputLatest.name == "cashitem_atk1") {
			m_ListCashItem[1].Checked = !m_ListCashItem[1].Checked;
			RawImage sel = FindWidget<RawImage>("cashitem_atk1/selected") as RawImage;
			if (null != sel) {
				sel.rectTransform.localScale = (m_ListCashItem[1].Checked)? Vector3.one : Vector3.zero;
			}
			Text text = FindWidget<Text>("deco_text") as Text;
			text.text = DB.GetDBString(m_ListCashItem[1].ClassID, "description" + OptionLanguageSurfix);
		}
		
		// Detail windows open only for filled slots (class id above 0) and save the ready window
		// for the way back.
		if (m_ButtonInputLatest.name == "slot_hero1" &&
		    ARPGNetwork.GetPartyHero(0) > 0) {
			m_SelectedHero = 0;
			ChangeUIScene("Equip_Info_UI");
		}
		if (m_ButtonInputLatest.name == "slot_hero2" &&
		    ARPGNetwork.GetPartyHero(1) > 0) {
			m_SelectedHero = 1;
			ChangeUIScene("Equip_Info_UI");
		}
		if (m_ButtonInputLatest.name == "slot_summon1" &&
		    ARPGNetwork.GetPartySummon(0) > 0) {
			m_SelectedSummon = 0;
			ChangeUIScene("Summon_Info_UI");
		}
		if (m_ButtonInputLatest.name == "slot_summon2" &&
		    ARPGNetwork.GetPartySummon(1) > 0) {
			m_SelectedSummon = 1;
			ChangeUIScene("Summon_Info_UI");
		}
		if (m_ButtonInputLatest.name == "btn_mode") {
			// @ 0->1->2->0
			int selectstageclassid = ARPGNetwork.GetStageClassID(m_SelectedWorldMapIndex, m_SelectedStage, m_SelectedDifficulty + 1);
			// Steps to the next difficulty when that row exists and is unlocked, otherwise wraps
			// to 0; e.g. at 1 with no row at 2 the result is 0.
			m_SelectedDifficulty = (DB.IsExist( selectstageclassid ) 
			                        && ARPGNetwork.StageMaxClassID >= selectstageclassid )?m_SelectedDifficulty+1:0;

			ReassembleReadyUI();
		}
		// The stage starts only when the hero list is not empty.
		if (m_ButtonInputLatest.name == "btn_start" &&
		    ARPGNetwork.GetHeroCharacterList().Count > 0) {
			StartNewStage();
		}
		yield return null;
	}
	
	/// <summary>
	/// Fills the in-game status window with stage text, silver and party slots, slides the widgets
	/// in, then shows the next unseen tutorial.
	/// </summary>
	IEnumerator ShowWindow_status_ui() {
		int selectstageclassid = ARPGNetwork.GetStageClassID(m_SelectedWorldMapIndex, m_SelectedStage, m_SelectedDifficulty);

		Text text = FindWidget<Text>("stage_name_text") as Text;
		text.text = DB.GetDBString(410000 + GetStageCount(selectstageclassid), "text" + OptionLanguageSurfix);
		text = FindWidget<Text>("stage_description_text") as Text;
		text.text = DB.GetDBString(411000 + GetStageCount(selectstageclassid), "text" + OptionLanguageSurfix);
		
		// Shows the server's silver total as plain digits.
		this.ChangeWidgetText("money_text", "" + ARPGNetwork.MoneySilver + "");

		ChangeIconImage( FindWidget<Transform>("slot_hero1/icon") as Transform, ARPGNetwork.GetPartyHero(0) );
		{
			var hero = ARPGNetwork.GetCharacter( ARPGNetwork.GetPartyHero(0) );
			ChangeWidgetText( FindWidget<Transform>("slot_hero1/level_text") as Transform, (null != hero)? hero.level.ToString(): string.Empty);
		}
		ChangeWidgetDBText( FindWidget<Transform>("slot_hero1/name_text") as Transform, ARPGNetwork.GetPartyHero(0), "name" + OptionLanguageSurfix);

		ChangeIconImage( FindWidget<Transform>("slot_hero2/icon") as Transform, ARPGNetwork.GetPartyHero(1) );
		{
			var hero = ARPGNetwork.GetCharacter( ARPGNetwork.GetPartyHero(1) );
			ChangeWidgetText( FindWidget<Transform>("slot_hero2/level_text") as Transform, (null != hero)? hero.level.ToString(): string.Empty);
		}
		ChangeWidgetDBText( FindWidget<Transform>("slot_hero2/name_text") as Transform, ARPGNetwork.GetPartyHero(1), "name" + OptionLanguageSurfix);
		
		ChangeIconImage( FindWidget<Transform>("slot_summon1/icon") as Transform, ARPGNetwork.GetPartySummon(0) );
		{
			var summon = ARPGNetwork.GetCharacter( ARPGNetwork.GetPartySummon(0) );
			ChangeWidgetText( FindWidget<Transform>("slot_summon1/level_text") as Transform, (null != summon)? summon.level.ToString(): string.Empty);
		}
		ChangeWidgetDBText( FindWidget<Transform>("slot_summon1/name_text") as Transform, ARPGNetwork.GetPartySummon(0), "name" + OptionLanguageSurfix);
		
		ChangeIconImage( FindWidget<Transform>("slot_summon2/icon") as Transform, ARPGNetwork.GetPartySummon(1) );
		{
			var summon = ARPGNetwork.GetCharacter( ARPGNetwork.GetPartySummon(1) );
			ChangeWidgetText( FindWidget<Transform>("slot_summon2/level_text") as Transform, (null != summon)? summon.level.ToString(): string.Empty);
		}
		ChangeWidgetDBText( FindWidget<Transform>("slot_summon2/name_text") as Transform, ARPGNetwork.GetPartySummon(1), "name" + OptionLanguageSurfix);

		List<WidgetPosition> listWidget = new List<WidgetPosition>();
		if (null != m_WindowPresent) {
			FindWidgetTransformList(m_WindowPresent.transform, 1, ref listWidget);
		}
		float timeStart = ARUtil.Seconds;
		while (ARUtil.Seconds - timeStart < 1.5f) {
			ShiftWidgetPosition (listWidget, ARUtil.Seconds - timeStart, 0.3f);
			yield return null;
		}
		ShiftWidgetPosition (listWidget, 100, 1f);		
		var list_tutorials = new int[] { 30036, 30035 };
		// Checked after the 1.5 s slide, so no tutorial appears if the player has already left the
		// status window.
		if (null != m_WindowPresent && m_WindowPresent.name == "status_UI") {
			ShowLobbyTutorial(list_tutorials);
		}
	}
	/// <summary>
	/// Opens detail windows for filled slots; quit and continue hand control back to m_Process01.
	/// </summary>
	IEnumerator TouchWindow_status_ui() {
		if (m_ButtonInputLatest.name == "cashitem_heal1") {
		}
		
		if (m_ButtonInputLatest.name == "slot_hero1" &&
		    ARPGNetwork.GetPartyHero(0) > 0) {
			m_SelectedHero = 0;
			ChangeUIScene("Equip_Info_UI");
		}
		if (m_ButtonInputLatest.name == "slot_hero2" &&
		    ARPGNetwork.GetPartyHero(1) > 0) {
			m_SelectedHero = 1;
			ChangeUIScene("Equip_Info_UI");
		}
		if (m_ButtonInputLatest.name == "slot_summon1" &&
		    ARPGNetwork.GetPartySummon(0) > 0) {
			m_SelectedSummon = 0;
			ChangeUIScene("Summon_Info_UI");
		}
		if (m_ButtonInputLatest.name == "slot_summon2" &&
		    ARPGNetwork.GetPartySummon(1) > 0) {
			m_SelectedSummon = 1;
			ChangeUIScene("Summon_Info_UI");
		}
		if (m_ButtonInputLatest.name == "btn_quit") {
			m_Process01.FinishGame();
		}
		// Both the continue button and the second close button resume play.
		if (m_ButtonInputLatest.name == "btn_continue" || m_ButtonInputLatest.name == "btn_close2") {
			m_Process01.ResumeGame();
		}
		if (m_ButtonInputLatest.name == "btn_help") {
			var list_tutorials = new int[] { 30036, 30035 };
			// Alternates between the two tutorials through the shared counter and forces a reshow
			// with bReset.
			int index = (m_TutorialHelpCount ++) % list_tutorials.Length;
			var selected_list_tutorials = new int[] { list_tutorials[index] };
			if (null != m_WindowPresent && m_WindowPresent.name == "status_UI") {
				ShowLobbyTutorial(selected_list_tutorials, true);
			}
		}
		yield return null;
	}

	/// <summary>
	/// On a win from the second world onward, offers a review with a 10% chance, at most once per
	/// stage id and never after a review was given.
	/// </summary>
	IEnumerator ShowWindow_result_win_ui() {
		// @ review up dialog
		int stage_id = ARPGNetwork.GetStageClassID(m_SelectedWorldMapIndex, m_SelectedStage, m_SelectedDifficulty);
		if (m_SelectedWorldMapIndex >= 1 && 
		    (PlayerPrefs.GetInt( KEY_APPREVIEW ) < 1) && 
		    (PlayerPrefs.GetInt( KEY_REQUEST_APPREVIEW_LATEST ) != stage_id) &&
		    Random.value > 0.9f) {
			PlayerPrefs.SetInt(KEY_REQUEST_APPREVIEW_LATEST, stage_id);
			// The review window overlays the result window, which stays visible and is saved for
			// the way back.
			ChangeUIScene("warning_review_UI", true, false);
		}
		var list_tutorials = new int[] { 30039, 30040 };
		// If the review window opened, m_WindowPresent is no longer the result window, so no
		// tutorial is shown over it.
		if (null != m_WindowPresent && m_WindowPresent.name == "result_win_UI") {
			ShowLobbyTutorial(list_tutorials);
		}
		yield return null;
	}
	/// <summary>
	/// The result window's hero and summon buttons open the same detail windows as the ready
	/// window.
	/// </summary>
	IEnumerator TouchWindow_result_win_ui() {
		if (m_ButtonInputLatest.name == "hero1" &&
		    ARPGNetwork.GetPartyHero(0) > 0) {
			m_SelectedHero = 0;
			ChangeUIScene("Equip_Info_UI");
		}
		if (m_ButtonInputLatest.name == "hero2" &&
		    ARPGNetwork.GetPartyHero(1) > 0) {
			m_SelectedHero = 1;
			ChangeUIScene("Equip_Info_UI");
		}
		if (m_ButtonInputLatest.name == "summon1" &&
		    ARPGNetwork.GetPartySummon(0) > 0) {
			m_SelectedSummon = 0;
			ChangeUIScene("Summon_Info_UI");
		}
		if (m_ButtonInputLatest.name == "summon2" &&
		    ARPGNetwork.GetPartySummon(1) > 0) {
			m_SelectedSummon = 1;
			ChangeUIScene("Summon_Info_UI");
		}
		if (m_ButtonInputLatest.name == "btn_option") {
			ChangeUIScene("options_UI", true, true);
		}
		if (m_ButtonInputLatest.name == "btn_help") {
			var list_tutorials = new int[] { 30039, 30040 };
			int index = (m_TutorialHelpCount ++) % list_tutorials.Length;
			var selected_list_tutorials = new int[] { list_tutorials[index] };
			if (null != m_WindowPresent && m_WindowPresent.name == "result_win_UI") {
				ShowLobbyTutorial(selected_list_tutorials, true);
			}
		}
		yield return null;
	}

	/// <summary>
	/// Shows a character's attack, defense, HP, rates and speed as text and bars. The base values
	/// come from DB level formulas and fields, and the bonuses come from ARPGNetwork with the
	/// pending passive upgrades included.
	/// </summary>
	void ReassembleCharacterStatGauge(int char_classid, RectTransform status_widget) {
		// stat = base.stat + level_up.stat * level, 경험치 0%~100%
		int char_level = (null != ARPGNetwork.GetCharacter(char_classid))? ARPGNetwork.GetCharacter(char_classid).level : 1 ;
		float char_attack = Character01.GetLevelStatus(DB, char_classid, char_level, "base_attack", "level_attack");
		// Rate fields are stored as percentages and converted to fractions here, e.g. hit_rate 85
		// becomes 0.85.
		float char_origin_hitrate = DB.GetDBNumber(char_classid, "hit_rate") * 0.01f;
		float char_origin_critical = DB.GetDBNumber(char_classid, "critical") * 0.01f;
		float char_defense = Character01.GetLevelStatus(DB, char_classid, char_level, "base_defense", "level_defense");
		float char_origin_evaderate = DB.GetDBNumber(char_classid, "evade_rate") * 0.01f;
		// equip.attack + passive
		float char_aug_attack = ARPGNetwork.GetCharacterEquipAttackPower(DB, char_classid, GetPassiveSkillDictionary_ForUI ());
		float char_aug_critical = ARPGNetwork.GetCharacterEquipCriticalRate(DB, char_classid, GetPassiveSkillDictionary_ForUI ()) * 0.01f;
		float char_aug_hitrate = ARPGNetwork.GetCharacterEquipHitRate(DB, char_classid, GetPassiveSkillDictionary_ForUI ()) * 0.01f;
		float char_aug_evaderate = ARPGNetwork.GetCharacterEquipEvadeRate(DB, char_classid, GetPassiveSkillDictionary_ForUI ()) * 0.01f;
		float char_aug_defense = ARPGNetwork.GetCharacterEquipDefensePower(DB, char_classid, GetPassiveSkillDictionary_ForUI ());
		// @ speed, 경험치 0%~30%
		float char_origin_attackspeed = DB.GetDBNumber(char_classid, "atk_speed") * 0.01f;
		// @ equip.speed
		float char_aug_attackspeed = ARPGNetwork.GetCharacterEquipAttackSpeed(DB, char_classid, m_PassiveSkillUIBuffer) * 0.01f;

		// @ hp, 경험치 0%~80%
		float char_hitpoint = (int) Character01.GetLevelStatus(DB, char_classid, char_level, "base_hp", "level_hp");
		// @ equip.hitpoint+passive
		float char_aug_hitpoint = ARPGNetwork.GetCharacterEquipHitpoint(DB, char_classid, GetPassiveSkillDictionary_ForUI ());

		var attack_text = this.FindWidget<Text>(status_widget, "attack_text") as Text;
		attack_text.text = ((int)( char_attack + char_aug_attack )).ToString();
		var hitrate_text = this.FindWidget<Text>(status_widget, "hitrate_text") as Text;
		// Rates go back to whole percentages for display, e.g. 0.85 base plus 0.10 bonus shows
		// "95%".
		hitrate_text.text = (Mathf.RoundToInt(char_origin_hitrate * 100 + char_aug_hitrate * 100)).ToString() + "%";
		var critical_text = this.FindWidget<Text>(status_widget, "critical_text") as Text;
		critical_text.text = (Mathf.RoundToInt(char_origin_critical * 100 + char_aug_critical * 100)).ToString() + "%";
		var speed_text = this.FindWidget<Text>(status_widget, "speed_text") as Text;
		speed_text.text = (Mathf.RoundToInt(char_origin_attackspeed * 100 + char_aug_attackspeed * 100)).ToString() + "%";
		var defense_text = this.FindWidget<Text>(status_widget, "defense_text") as Text;
		defense_text.text = ((int)( char_defense + char_aug_defense)).ToString();
		var evaderate_text = this.FindWidget<Text>(status_widget, "evaderate_text") as Text;
		evaderate_text.text = (Mathf.RoundToInt(char_origin_evaderate * 100 + char_aug_evaderate * 100)).ToString() + "%";
		var hitpoint_text = this.FindWidget<Text>(status_widget, "hitpoint_text") as Text;
		hitpoint_text.text = ((int)(char_hitpoint + char_aug_hitpoint)).ToString();

		Slider exp_slider;
		var cs1 = ARPGNetwork.GetCharacter(char_classid);
		// Unlike the stat lines, this assumes the character has a record.
		float fac = (float)(cs1.experience - cs1.exp_present_level) / (float)Mathf.Max(1,(cs1.exp_next_level - cs1.exp_present_level));
		exp_slider = this.FindWidget<Slider>(status_widget, "exp_slider") as Slider;
		if (null != exp_slider) {
			exp_slider.value = fac;
		}

		// Each bar divides by a fixed full-scale value: attack 30000, hit rate 150%, critical
		// 100%, speed 150%, defense 1500, evade 50%, HP 100000; the Slider clamps anything larger
		// to its maximum.
		exp_slider = this.FindWidget<Slider>(status_widget, "attack_slider") as Slider;
		exp_slider.value = (char_attack + char_aug_attack) / 30000;

		exp_slider = this.FindWidget<Slider>(status_widget, "hitrate_slider") as Slider;
		exp_slider.value = (char_origin_hitrate + char_aug_hitrate) / 1.5f;

		exp_slider = this.FindWidget<Slider>(status_widget, "critical_slider") as Slider;
		exp_slider.value = (char_origin_critical + char_aug_critical) / 1.0f;

		exp_slider = this.FindWidget<Slider>(status_widget, "speed_slider") as Slider;
		exp_slider.value = (char_origin_attackspeed + char_aug_attackspeed) / 1.5f;

		exp_slider = this.FindWidget<Slider>(status_widget, "defense_slider") as Slider;
		exp_slider.value = (char_defense + char_aug_defense) / 1500f;

		exp_slider = this.FindWidget<Slider>(status_widget, "evaderate_slider") as Slider;
		exp_slider.value = (char_origin_evaderate + char_aug_evaderate) / 0.5f;

		exp_slider = this.FindWidget<Slider>(status_widget, "hitpoint_slider") as Slider;
		exp_slider.value = (char_hitpoint + char_aug_hitpoint) / 100000;
	}

	/// <summary>
	/// Rebuilds the equip window: 3D model, stat gauges, a generated row per usable item, the six
	/// worn slots, active skills, the selected item's stats and the hero header.
	/// </summary>
	void ReassembleHeroEquipUI() {
		// @ Equip data : db only, not provide from official site
		string[] status_list = new string[]{ "base_attack", "base_defense", "base_hp", "atk_speed", "move_speed", "critical", "hit_rate", "evade_rate" };
		int[] status_str_id = new int[] { 300101, 300102, 300103, 300104, 300105, 300106, 300107, 300108 };

		// m_SelectedHero is a party slot, so the window always shows whichever hero is currently
		// in that slot.
		int hero_classid = ARPGNetwork.GetPartyHero(m_SelectedHero);
		int[] current_equip_list = ARPGNetwork.GetCharacter(hero_classid).equip_selected.ToArray();
		
		// @ hero
		UI3DCameraModifyCharacter("character", hero_classid, ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.WEAPON), true);
		ReassembleCharacterStatGauge(hero_classid, FindTransform(m_WindowPresent, "panel_status") as RectTransform);

		// @ show unique items in inventory
		List<int> list_uniq_all = new List<int>();
		// The list starts with the worn items, skipping empty slots (0 or less), so worn items
		// appear even if not counted in the inventory.
		foreach (var equip in current_equip_list) {
			if (equip <= 0) continue;
			if (! list_uniq_all.Contains(equip) ) {
				list_uniq_all.Add(equip);
			}
		}
		// Adds every inventory item whose equip_class list includes this hero, without duplicates.
		foreach (var itemid in ARPGNetwork.InventoryItemList) {
			var equip_class = DB.GetDBMultiInteger(itemid, "equip_class", ";");
			if (Contains(equip_class, hero_classid)) {
				if (! list_uniq_all.Contains(itemid) ) {
					list_uniq_all.Add(itemid);
				}
			}
		}
		// Rows are ordered by ascending class id.
		list_uniq_all.Sort();
		
		// @ grid panel
		var objitem = FindWidget<RectTransform>("equip_list_scroll/ScrollView/slot_template") as RectTransform;
		var container = FindWidget<RectTransform>("equip_list_scroll/ScrollView") as RectTransform;
		// @ reset
		var obj_todelete = new List<GameObject>();
		// Removes earlier generated rows but keeps the template; Destroy takes effect at the end
		// of the frame.
		for (int it=0; it<container.childCount; it++) {
			if (container.GetChild(it).name == "slot_template") continue;
			obj_todelete.Add(container.GetChild(it).gameObject);
		}
		foreach( var obj in obj_todelete) {
			Destroy(obj);
		}
		// The scroll content is 150 units per row, e.g. 3 rows give a height of 450.
		container.sizeDelta = new Vector2(container.sizeDelta.x, 150 * list_uniq_all.Count);
		// The template is made visible while it is copied, so every copy starts visible, and is
		// hidden again once all rows are built.
		objitem.localScale = Vector3.one;
		for (int it=0; it<list_uniq_all.Count; it++) {
			GameObject makeobj = Instantiate(objitem.gameObject) as GameObject;
			// Each row is named by its item class id; the row buttons read it back through their
			// parent's name in TouchWindow_equip_info_ui.
			makeobj.name = "" + list_uniq_all[it];
			makeobj.transform.SetParent(objitem.transform.parent);
			// Rows are laid out from the top with an 80-unit offset, e.g. with 3 rows at y = 145,
			// -5 and -155.
			makeobj.transform.localPosition = new Vector3(0.0f, container.sizeDelta.y * 0.5f - 150 * it - 80.0f, 0.0f);
			makeobj.transform.localScale = Vector3.one;
			var back_img = makeobj.transform.GetComponent<UnityEngine.UI.Image>();
			var badge_equip = FindWidget<Transform>( makeobj.transform, "check_equipped" ) as Transform ;
			var btn_takeoff = FindWidget<Transform>( makeobj.transform, "btn_takeoff" ) as Transform ;
			var btn_puton = FindWidget<Transform>( makeobj.transform, "btn_puton" ) as Transform ;
			var btn_sell = FindWidget<Transform>( makeobj.transform, "btn_sell" ) as Transform ;
			var btn_sellall = FindWidget<Transform>( makeobj.transform, "btn_sellall" ) as Transform ;
			// Worn items get a blue tint and only the take-off button; other items get grey with
			// put-on, sell and sell-all.
			if (Contains(current_equip_list, list_uniq_all[it])) {
				back_img.color = new Color(0.2f, 0.507f, 0.707f, 80.0f / 255.0f);
				badge_equip.localScale = Vector3.one;
				btn_takeoff.localScale = Vector3.one;
				btn_puton.localScale = Vector3.zero;
				btn_sell.localScale = Vector3.zero;
				btn_sellall.localScale = Vector3.zero;
			}
			else {
				back_img.color = new Color(0.5f, 0.5f, 0.5f, 80.0f / 255.0f);
				badge_equip.localScale = Vector3.zero;
				btn_takeoff.localScale = Vector3.zero;
				btn_puton.localScale = Vector3.one;
				btn_sell.localScale = Vector3.one;
				btn_sellall.localScale = Vector3.one;
			}
			ChangeIconImage( FindWidget<Transform>( makeobj.transform, "icon" ) as Transform, list_uniq_all[it] );
			ChangeWidgetDBText( FindWidget<Transform>( makeobj.transform, "name_text" ) as Transform, list_uniq_all[it], "name" + OptionLanguageSurfix);
			ChangeWidgetText( FindWidget<Transform>( makeobj.transform, "item_count_text" ) as Transform, "x " + ARPGNetwork.GetInventoryItemCount(list_uniq_all[it]) );
			// @ Skill information
			for (int child=0; child<4; child++) {
				ChangeWidgetText( FindWidget<Transform>( makeobj.transform, "stat" + (child+1) + "_label" ) as Transform, string.Empty);
				ChangeWidgetText( FindWidget<Transform>( makeobj.transform, "stat" + (child+1) + "_text" ) as Transform, string.Empty);
			}
			// Fills up to four stat lines with the item's non-zero stats in the order of
			// status_list.
			int stat_index = 0;
			for (int it2=0; it2<status_list.Length; it2++) {
				if (! DB.IsExist(list_uniq_all[it])) continue;
				float value = DB.GetDBNumber(list_uniq_all[it], status_list[it2]);
				if (value == 0) continue;
				ChangeWidgetText( FindWidget<Transform>( makeobj.transform, "stat" + (stat_index+1) + "_label" ) as Transform, DB.GetDBString(status_str_id[it2], "text" + OptionLanguageSurfix ));
				string text = "" + value;
				// Values longer than 5 characters are cut, e.g. 0.123456 shows as "0.123".
				ChangeWidgetText( FindWidget<Transform>( makeobj.transform, "stat" + (stat_index+1) + "_text" ) as Transform, (text.Length > 5) ? text.Substring(0, 5) : text );
				if ((++stat_index) >= 4) break;
			}
		}
		objitem.localScale = Vector3.zero;
		
		// @ Using equips
		ChangeIconImage( "slot_ring/icon", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.RING) );
		ChangeWidgetDBText( "slot_ring/name_text", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.RING), "name" + OptionLanguageSurfix);
		ChangeIconImage( "slot_pants/icon", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.PANTS) );
		ChangeWidgetDBText( "slot_pants/name_text", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.PANTS), "name" + OptionLanguageSurfix);
		ChangeIconImage( "slot_belt/icon", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.BELT) );
		ChangeWidgetDBText( "slot_belt/name_text", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.BELT), "name" + OptionLanguageSurfix);
		ChangeIconImage( "slot_armor/icon", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.ARMOR) );
		ChangeWidgetDBText( "slot_armor/name_text", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.ARMOR), "name" + OptionLanguageSurfix);
		ChangeIconImage( "slot_shield/icon", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.SHEILD) );
		ChangeWidgetDBText( "slot_shield/name_text", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.SHEILD), "name" + OptionLanguageSurfix);
		ChangeIconImage( "slot_weapon/icon", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.WEAPON) );
		ChangeWidgetDBText( "slot_weapon/name_text", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.WEAPON), "name" + OptionLanguageSurfix);

		// @ Skill information
		var hero_skills = ARPGNetwork.GetCharacterSkill(hero_classid);
		ChangeIconImage ( "status_skill1/icon", (hero_skills.Length>0)? hero_skills[0]: 0 );
		ChangeWidgetText( "status_skill1/name_text", (hero_skills.Length>0)? DB.GetDBString(hero_skills[0], "name" + OptionLanguageSurfix): string.Empty );
		ChangeIconImage ( "status_skill2/icon", (hero_skills.Length>1)? hero_skills[1]: 0 );
		ChangeWidgetText( "status_skill2/name_text", (hero_skills.Length>1)? DB.GetDBString(hero_skills[1], "name" + OptionLanguageSurfix): string.Empty );

		// The detail panel shows m_EquipLatest, the item most recently equipped or sold.
		ChangeIconImage ( "panel3/equip_selected_icon", m_EquipLatest );
		ChangeWidgetText( "panel3/equip_name_text", DB.GetDBString(m_EquipLatest, "name" + OptionLanguageSurfix) );
		for (int it=0; it<4; it++) {
			ChangeWidgetText( "panel3/stat" + (it+1) + "_label", string.Empty);
			ChangeWidgetText( "panel3/stat" + (it+1) + "_text", string.Empty);
		}
		int stat_index2 = 0;
		for (int it=0; it<status_list.Length; it++) {
			if (! DB.IsExist(m_EquipLatest)) continue;
			float value = DB.GetDBNumber(m_EquipLatest, status_list[it]);
			if (value == 0) continue;
			ChangeWidgetText( "panel3/stat" + (stat_index2+1) + "_label", DB.GetDBString(status_str_id[it], "text" + OptionLanguageSurfix ));
			string text = "" + value;
			ChangeWidgetText( "panel3/stat" + (stat_index2+1) + "_text", (text.Length > 5) ? text.Substring(0, 5) : text );
			if ((++stat_index2) >= 4) break;
		}

		// @ Stat
		ChangeWidgetText( "panel_status/name_text", DB.GetDBString(hero_classid, "name" + OptionLanguageSurfix) );
		ChangeWidgetText( "panel_status/level_text", "Level " + ARPGNetwork.GetCharacter(hero_classid).level + " / " + ARPGNetwork.GetCharacter(hero_classid).level_max);
		ChangeWidgetText( "panel_status/job_text", DB.GetDBString( hero_classid, "job_text" ) );
		ChangeWidgetText( "panel_status/money_text", "" + ARPGNetwork.MoneySilver + "");
	}

	/// <summary>
	/// Draws the equip window, turns on the character camera and measures the "3d_cha" widget so
	/// OnGUI renders the model into it.
	/// </summary>
	IEnumerator ShowWindow_equip_info_ui() {
		ReassembleHeroEquipUI ();
		m_UI3DCamera.gameObject.SetActive (true);
		if (null != m_WindowPresent) UpdateUI3DCameraView(FindTransform (m_WindowPresent.transform, "3d_cha") as RectTransform);

		List<WidgetPosition> listWidget = new List<WidgetPosition>();
		if (null != m_WindowPresent) {
			FindWidgetTransformList(m_WindowPresent.transform, 1, ref listWidget);
		}
		// Widgets are placed straight at their resting positions, without the slide used by other
		// windows.
		ShiftWidgetPosition (listWidget, 100, 1f);	

		var list_tutorials = new int[] { 30043, 30044 };
		if (null != m_WindowPresent && m_WindowPresent.name == "Equip_Info_UI") {
			ShowLobbyTutorial(list_tutorials);
		}
		yield return null;
	}

	/// <summary>
	/// Among inventory items of the slot's type that the hero can equip, picks the largest class
	/// id; returns 0 when the worn item is already the largest, e.g. worn 5001 with 5002 and 5003
	/// in stock gives 5003.
	/// </summary>
	int FindBetterEquipment(int hero_classid, ARPGNetwork.EQUIPMENT equip_type) {
		int current = ARPGNetwork.GetCharacterEquip(hero_classid, equip_type );
		int result = current;
		foreach (var item in ARPGNetwork.InventoryItemList) {
			var chartype = DB.GetDBEnum<Character01.CHARTYPE>(item, "char_type");
			if (! Character01.IsEqualType(chartype, equip_type)) continue;
			var item_equip_class = DB.GetDBMultiInteger(item, "equip_class", ";");
			if (Contains(item_equip_class, hero_classid)) {
				result = (item > result)? item: result;
			}
		}
		return (current != result)? result: 0;
	}

	/// <summary>
	/// Handles the equip window: the skill tab, item row buttons, worn slot taps, wear-best,
	/// remove-all, selling and help; every server change is followed by a wait and a full redraw.
	/// </summary>
	IEnumerator TouchWindow_equip_info_ui() {
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_to_skill") {
			// The skill window replaces this one without being pushed on the back stack, so the
			// back key skips both tabs.
			ChangeUIScene("Hero_Skill_UI", false, true);
			yield break;
		}

		int hero_classid = ARPGNetwork.GetPartyHero(m_SelectedHero);

		int equip_classid = 0;
		// Row buttons take the item class id from their row's name, which ReassembleHeroEquipUI
		// set.
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_view") {
			// @ Latest item is up
			equip_classid = System.Convert.ToInt32(m_ButtonInputLatest.parent.name);
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_takeoff") {
			// @ Latest item is up
			equip_classid = System.Convert.ToInt32(m_ButtonInputLatest.parent.name);
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_puton") {
			// @ Latest item is up
			equip_classid = System.Convert.ToInt32(m_ButtonInputLatest.parent.name);
		}
		// Tapping a worn slot selects the item worn there; an empty slot gives 0 and nothing is
		// sent.
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "slot_ring") {
			equip_classid = ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.RING);
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "slot_belt") {
			equip_classid = ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.BELT);
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "slot_pants") {
			equip_classid = ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.PANTS);
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "slot_armor") {
			equip_classid = ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.ARMOR);
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "slot_shield") {
			equip_classid = ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.SHEILD);
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "slot_weapon") {
			equip_classid = ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.WEAPON);
		}
		// Any selected item the hero can wear is sent as a one-item equip change, then the screen
		// waits for the reply and redraws.
		if (! ARPGNetwork.IsNetworkBusy && equip_classid > 0) {
			var equippable_class_list = DB.GetDBMultiInteger(equip_classid, "equip_class", ";");
			if( Contains( equippable_class_list, hero_classid ) ) {
				m_EquipLatest = equip_classid;
				List<int> equiplist = new List<int>();
				equiplist.Add (equip_classid);
				ARPGNetwork.SendPacket_ChangeEquip(hero_classid, equiplist);
				ShowWaitingPanel(true);
				while(ARPGNetwork.IsNetworkBusy) { yield return null; }
				ShowWaitingPanel(false);
				ReassembleHeroEquipUI();
			}
		}
		// Sends one change with the better item for every slot type that has one; nothing is sent
		// when no slot improves.
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_wearbest") {
			List<int> equiplist = new List<int>();
			for (int it=0; it<(int)ARPGNetwork.EQUIPMENT.MAXCOUNT; it++) {
				int best_equip = FindBetterEquipment (hero_classid, (ARPGNetwork.EQUIPMENT)it);
				if (best_equip > 0) { equiplist.Add(best_equip); }
			}
			if (equiplist.Count > 0) {
				ARPGNetwork.SendPacket_ChangeEquip(hero_classid, equiplist);
				ShowWaitingPanel(true);
				while(ARPGNetwork.IsNetworkBusy) { yield return null; }
				ShowWaitingPanel(false);
				ReassembleHeroEquipUI();
			}
		}
		// Sends every currently worn item in one change request.
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_wearoff") {
			List<int> equiplist = new List<int>();
			for (int it=0; it<(int)ARPGNetwork.EQUIPMENT.MAXCOUNT; it++) {
				int equipnow = ARPGNetwork.GetCharacterEquip(hero_classid, (ARPGNetwork.EQUIPMENT)it);
				if( equipnow > 0 ) { equiplist.Add(equipnow); }
			}
			if (equiplist.Count > 0) {
				ARPGNetwork.SendPacket_ChangeEquip(hero_classid, equiplist);
				ShowWaitingPanel(true);
				while(ARPGNetwork.IsNetworkBusy) { yield return null; }
				ShowWaitingPanel(false);
				ReassembleHeroEquipUI();
			}
		}

		int sell_classid = 0, sell_qty = 1;
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_sell") {
			// @ Latest item is up
			sell_classid = System.Convert.ToInt32(m_ButtonInputLatest.parent.name);
			sell_qty = 1;
		}
		if (! ARPGNetwork.IsNetworkBusy && m_ButtonInputLatest.name == "btn_sellall") {
			// @ Latest item is up
			sell_classid = System.Convert.ToInt32(m_ButtonInputLatest.parent.name);
			// Sell-all sells the full counted quantity of the row's item; plain sell sells one.
			sell_qty = ARPGNetwork.GetInventoryItemCount(sell_classid);
		}
		if (! ARPGNetwork.IsNetworkBusy && sell_classid > 0) {
			m_EquipLatest = sell_classid;
			ARPGNetwork.SendPacket_SellItem(sell_classid, sell_qty);
			ShowWaitingPanel(true);
			while(ARPGNetwork.IsNetworkBusy) { yield return null; }
			ShowWaitingPanel(false);
			ReassembleHeroEquipUI();
		}

		if (m_ButtonInputLatest.name == "btn_help") {
			var list_tutorials = new int[] { 30043, 30044 };
			int index = (m_TutorialHelpCount ++) % list_tutorials.Length;
			var selected_list_tutorials = new int[] { list_tutorials[index] };
			if (null != m_WindowPresent && m_WindowPresent.name == "Equip_Info_UI") {
				ShowLobbyTutorial(selected_list_tutorials, true);
			}
		}
	}

	/// <summary>
	/// Runs while m_WindowPresent is still the equip window, removes the generated rows and turns
	/// the character camera off.
	/// </summary>
	IEnumerator HideWindow_equip_info_ui() {
		var container = FindWidget<RectTransform>("equip_list_scroll/ScrollView") as RectTransform;
		if (null != container) {
			var to_remove = new List<GameObject>();
			for (int it=0; it<container.childCount; it++) {
				if (container.GetChild(it).name == "slot_template") continue;
				to_remove.Add(container.GetChild(it).gameObject);
			}
			foreach(var obj in to_remove) { Destroy(obj); }
		}
		m_UI3DCamera.gameObject.SetActive (false);
		yield return null;
	}

	// @ hero/skill
	void ReassembleHeroSkillUI() {
		// Rebuilds the skill window: stat gauges, up to four active skills with selection marks,
		// up to six passive skills with pending levels, the selected skill, header, worn items and
		// money after pending upgrades.
		int hero_classid = ARPGNetwork.GetPartyHero(m_SelectedHero);

		var status_widget = FindTransform(m_WindowPresent, "panel_status") as RectTransform;
		ReassembleCharacterStatGauge(hero_classid, status_widget);
		int[] skill_list = DB.GetDBMultiInteger(hero_classid, "special_skill", ";");
		// Active skills come from the hero's special_skill list; unused slots are scaled to zero.
		for(int it=0; it<4; it++) {
			var img = FindWidget<RawImage>("skill" + (it+1) + "/icon") as RawImage;
			var select = FindWidget<RawImage>("skill" + (it+1) + "/selected") as RawImage;
			if (skill_list.Length > it) {
				// Change Icon
				Texture2D t2dImage = null;
				if (skill_list.Length > it) { t2dImage = ARResource.Load("gui/_ui/pro_ui/OBJ_icon__" + DB.GetDBString(skill_list[it], "icon_id"), typeof(Texture2D)) as Texture2D;; }
				if (null == t2dImage && skill_list.Length > it) { t2dImage = ARResource.Load("gui/_icon/" + DB.GetDBString(skill_list[it], "icon_id"), typeof(Texture2D)) as Texture2D; }
				img.texture = t2dImage;
				img.transform.localScale = Vector3.one;
				// Change Selected
				var equips = ARPGNetwork.GetCharacterSkill(hero_classid);
				select.transform.localScale = Contains(equips, skill_list[it]) ? Vector3.one : Vector3.zero;
				// Change skill name
				var text = FindWidget<Text>("skill" + (it+1) + "/name_text") as Text;
				text.text = DB.GetDBString(skill_list[it], "name" + OptionLanguageSurfix).ToString();
			} else {
				img.transform.localScale = Vector3.zero;
				select.transform.localScale = Vector3.zero;
			}
		}
		// Passive skills fill six slots from the passive_skill list, with the same two-path icon
		// lookup.
		skill_list = DB.GetDBMultiInteger(hero_classid, "passive_skill", ";");
		for (int it=0; it<6; it++) {
			var img = FindWidget<RawImage>("passive_skill" + (it+1) + "/icon") as RawImage;
			Texture2D t2dImage = null;
			if (skill_list.Length > it) { t2dImage = ARResource.Load("gui/_ui/pro_ui/OBJ_icon__" + DB.GetDBString(skill_list[it], "icon_id"), typeof(Texture2D)) as Texture2D; }
			if (null == t2dImage && skill_list.Length > it) { t2dImage = ARResource.Load("gui/_icon/" + DB.GetDBString(skill_list[it], "icon_id"), typeof(Texture2D)) as Texture2D; }
			img.texture = t2dImage;
			img.transform.localScale = (skill_list.Length > it) ? Vector3.one : Vector3.zero;

			var text2 = FindWidget<Text>("passive_skill" + (it+1) + "/level_text") as Text;
			// Shown level is the server level plus the pending upgrades in the UI buffer.
			text2.text = (skill_list.Length > it) ? GetPassiveSkillLevel_ForUI (hero_classid, skill_list[it]).ToString(): string.Empty;

			var text = FindWidget<Text>("passive_skill" + (it+1) + "/name_text") as Text;
			text.text = (skill_list.Length > it) ? DB.GetDBString(skill_list[it], "name" + OptionLanguageSurfix).ToString(): string.Empty;
		}

		ChangeIconImage ( "info_T/skill_selected_icon", m_SkillLatest );
		ChangeWidgetText( "info_T/skill_name_text", DB.GetDBString(m_SkillLatest, "name" + OptionLanguageSurfix) );
		ChangeWidgetText( "info_T/skill_info_text", DB.GetDBString(m_SkillLatest, "description" + OptionLanguageSurfix) );

		ChangeWidgetText( "panel_status/name_text", DB.GetDBString(hero_classid, "name" + OptionLanguageSurfix) );
		ChangeWidgetText( "panel_status/level_text", "Level " + ARPGNetwork.GetCharacter(hero_classid).level + " / " + ARPGNetwork.GetCharacter(hero_classid).level_max);
		ChangeWidgetText( "panel_status/job_text", DB.GetDBString( hero_classid, "job_text" ) );
		
		// @ Using equips
		ChangeIconImage( "slot_ring/icon", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.RING) );
		ChangeWidgetDBText( "slot_ring/name_text", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.RING), "name" + OptionLanguageSurfix);
		ChangeIconImage( "slot_pants/icon", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.PANTS) );
		ChangeWidgetDBText( "slot_pants/name_text", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.PANTS), "name" + OptionLanguageSurfix);
		ChangeIconImage( "slot_belt/icon", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.BELT) );
		ChangeWidgetDBText( "slot_belt/name_text", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.BELT), "name" + OptionLanguageSurfix);
		ChangeIconImage( "slot_armor/icon", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.ARMOR) );
		ChangeWidgetDBText( "slot_armor/name_text", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.ARMOR), "name" + OptionLanguageSurfix);
		ChangeIconImage( "slot_shield/icon", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.SHEILD) );
		ChangeWidgetDBText( "slot_shield/name_text", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.SHEILD), "name" + OptionLanguageSurfix);
		ChangeIconImage( "slot_weapon/icon", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.WEAPON) );
		ChangeWidgetDBText( "slot_weapon/name_text", ARPGNetwork.GetCharacterEquip(hero_classid, ARPGNetwork.EQUIPMENT.WEAPON), "name" + OptionLanguageSurfix);

		// @ Skill information
		var hero_skills = ARPGNetwork.GetCharacterSkill(hero_classid);
		ChangeIconImage ( "status_skill1/icon", (hero_skills.Length>0)? hero_skills[0]: 0 );
		ChangeWidgetText( "status_skill1/name_text", (hero_skills.Length>0)? DB.GetDBString(hero_skills[0], "name" + OptionLanguageSurfix): string.Empty );
		ChangeIconImage ( "status_skill2/icon", (hero_skills.Length>1)? hero_skills[1]: 0 );
		ChangeWidgetText( "status_skill2/name_text", (hero_skills.Length>1)? DB.GetDBString(hero_skills[1], "name" + OptionLanguageSurfix): string.Empty );
		
		// @ Money
		ChangeWidgetText( "money_text", "" + (ARPGNetwork.MoneySilver - GetSpentMoneyToUpgradePassiveSkill_ForUI(hero_classid)) + "");
	}
	/// <summary>
	/// Draws the skill window, turns on the character camera, places widgets at rest and shows the
	/// next unseen skill tutorial.
	/// </summary>
	IEnumerator ShowWindow_hero_skill_ui() {
		ReassembleHeroSkillUI ();
		m_UI3DCamera.gameObject.SetActive (true);
		if (null != m_WindowPresent) UpdateUI3DCameraView(FindTransform (m_WindowPresent.transform, "3d_cha") as RectTransform);

		List<WidgetPosition> listWidget = new List<WidgetPosition>();
		if (null != m_WindowPresent) {
			FindWidgetTransformList(m_WindowPresent.transform, 1, ref listWidget);
		}
		ShiftWidgetPosition (listWidget, 100, 1f);	
		var list_tutorials = new int[] { 30041, 30042 };
		if (null != m_WindowPresent && m_WindowPresent.name == "Hero_Skill_UI") {
			ShowLobbyTutorial(list_tutorials);
		}
		yield return null;
	}
	/// <summary>
	/// Handles the skill window: equipment taps switch tabs, skill slots change the local
	/// selection, passive slots buy pending levels, then everything is redrawn.
	/// </summary>
	IEnumerator TouchWindow_hero_skill_ui() {
		if (! ARPGNetwork.IsNetworkBusy) {
			// Any worn-slot tap switches to the equip tab without saving the skill window on the
			// back stack.
			if (m_ButtonInputLatest.name == "btn_to_equipment" || m_ButtonInputLatest.name == "slot_ring" ||
			    m_ButtonInputLatest.name == "slot_belt" || m_ButtonInputLatest.name == "slot_pants" || 
			    m_ButtonInputLatest.name == "slot_armor" || m_ButtonInputLatest.name == "slot_shield" || m_ButtonInputLatest.name == "slot_weapon") {
				ChangeUIScene("Equip_Info_UI", false, true); yield break;
			}
		}

		int hero_classid = ARPGNetwork.GetPartyHero(m_SelectedHero);		
		int[] skill_list = DB.GetDBMultiInteger(hero_classid, "special_skill", ";");
		int[] skill_list2 = DB.GetDBMultiInteger(hero_classid, "passive_skill", ";");
		// Slot names map to list positions, e.g. "skill3" is special_skill index 2; taps on empty
		// slots are ignored.
		switch (m_ButtonInputLatest.name) {
		case "skill1":
			if (skill_list.Length > 0) {
				ARPGNetwork.SwapCharacterSkill(hero_classid, skill_list[0]); 
				m_SkillLatest = skill_list[0]; m_SkillChanged = true;
			}
			break;
		case "skill2": 
			if (skill_list.Length > 1) {
				ARPGNetwork.SwapCharacterSkill(hero_classid, skill_list[1]); 
				m_SkillLatest = skill_list[1]; m_SkillChanged = true;
			}
			break;
		case "skill3": 
			if (skill_list.Length > 2) {
				ARPGNetwork.SwapCharacterSkill(hero_classid, skill_list[2]); 
				m_SkillLatest = skill_list[2]; m_SkillChanged = true; 
			}
			break;
		case "skill4": 
			if (skill_list.Length > 3) {
				ARPGNetwork.SwapCharacterSkill(hero_classid, skill_list[3]); 
				m_SkillLatest = skill_list[3]; m_SkillChanged = true; 
			}
			break;

		// The coin sound plays on every tap, but AddPassiveSkillUpgrade_ForUI adds a level only
		// when the silver covers it.
		case "passive_skill1": 
			if (skill_list2.Length > 0) {
				ARSound.Play(m_CameraObject.GetComponent<AudioSource>(), "CashIncrease", 1f);
				AddPassiveSkillUpgrade_ForUI(hero_classid, skill_list2[0]);
				m_SkillLatest = skill_list2[0]; m_SkillChanged = true;
			}
			break;
		case "passive_skill2": 
			if (skill_list2.Length > 1) {
				ARSound.Play(m_CameraObject.GetComponent<AudioSource>(), "CashIncrease", 1f);
				AddPassiveSkillUpgrade_ForUI(hero_classid, skill_list2[1]); 
				m_SkillLatest = skill_list2[1]; m_SkillChanged = true;
			}
			break;
		case "passive_skill3": 
			if (skill_list2.Length > 2) {
				ARSound.Play(m_CameraObject.GetComponent<AudioSource>(), "CashIncrease", 1f);
				AddPassiveSkillUpgrade_ForUI(hero_classid, skill_list2[2]); 
				m_SkillLatest = skill_list2[2]; m_SkillChanged = true; 
			}
			break;
		case "passive_skill4": 
			if (skill_list2.Length > 3) {
				ARSound.Play(m_CameraObject.GetComponent<AudioSource>(), "CashIncrease", 1f);
				AddPassiveSkillUpgrade_ForUI(hero_classid, skill_list2[3]); 
				m_SkillLatest = skill_list2[3]; m_SkillChanged = true; 
			}
			break;
		case "passive_skill5": 
			if (skill_list2.Length > 4) {
				ARSound.Play(m_CameraObject.GetComponent<AudioSource>(), "CashIncrease", 1f);
				AddPassiveSkillUpgrade_ForUI(hero_classid, skill_list2[4]); 
				m_SkillLatest = skill_list2[4]; m_SkillChanged = true; 
			}
			break;
		case "passive_skill6": 
			if (skill_list2.Length > 5) {
				ARSound.Play(m_CameraObject.GetComponent<AudioSource>(), "CashIncrease", 1f);
				AddPassiveSkillUpgrade_ForUI(hero_classid, skill_list2[5]); 
				m_SkillLatest = skill_list2[5]; m_SkillChanged = true; 
			}
			break;
		}
		// Redraws even when the click matched no case, which also refreshes the gauges for pending
		// levels.
		ReassembleHeroSkillUI();
		ReassembleCharacterStatGauge(hero_classid, FindTransform(m_WindowPresent, "panel_status") as RectTransform);

		if (m_ButtonInputLatest.name == "btn_help") {
			var list_tutorials = new int[] { 30041, 30042 };
			int index = (m_TutorialHelpCount ++) % list_tutorials.Length;
			var selected_list_tutorials = new int[] { list_tutorials[index] };
			if (null != m_WindowPresent && m_WindowPresent.name == "Hero_Skill_UI") {
				ShowLobbyTutorial(selected_list_tutorials, true);
			}
		}
		yield return null;
	}

	/// <summary>
	/// Starts while m_WindowPresent is still the skill window; if anything changed, sends the
	/// skills with the pending passive levels and clears the buffer.
	/// </summary>
	IEnumerator HideWindow_hero_skill_ui() {
		if (m_SkillChanged) {
			m_SkillChanged = false;
			int hero_classid = ARPGNetwork.GetPartyHero(m_SelectedHero);
			// The buffer is cleared right after the request is issued, so a pending upgrade is
			// never counted twice in later windows.
			ARPGNetwork.SendPacket_ChangeSkill(hero_classid, GetPassiveSkillDictionary_ForUI ());
			ResetPassiveSkillUpgrade_ForUI();
			ShowWaitingPanel(true);
			while(ARPGNetwork.IsNetworkBusy) { yield return null; }
			ShowWaitingPanel(false);
		}
		yield return null;
	}

	/// <summary>
	/// Shows the summon in slot m_SelectedSummon with no weapon, its header and gauges; an empty
	/// slot only updates money and layout.
	/// </summary>
	IEnumerator ShowWindow_summon_info_ui() {
		int summon_classid = ARPGNetwork.GetPartySummon(m_SelectedSummon);
		if (summon_classid > 0) {
			UI3DCameraModifyCharacter("character", summon_classid, 0, true);
			m_UI3DCamera.gameObject.SetActive (true);
			if (null != m_WindowPresent) UpdateUI3DCameraView(FindTransform (m_WindowPresent.transform, "3d_cha") as RectTransform);
			
			ChangeWidgetText( "panel_status/name_text", DB.GetDBString(summon_classid, "name" + OptionLanguageSurfix) );
			ChangeWidgetText( "panel_status/level_text", "Level " + ARPGNetwork.GetCharacter(summon_classid).level + " / " + ARPGNetwork.GetCharacter(summon_classid).level_max);
			ChangeWidgetText( "panel_status/job_text", DB.GetDBString( summon_classid, "job_text" ) );

			ReassembleCharacterStatGauge(summon_classid, FindTransform(m_WindowPresent, "panel_status") as RectTransform);

		}
		
		ChangeWidgetText( "money_text", "" + ARPGNetwork.MoneySilver + "");
		
		List<WidgetPosition> listWidget = new List<WidgetPosition>();
		if (null != m_WindowPresent) {
			FindWidgetTransformList(m_WindowPresent.transform, 1, ref listWidget);
		}
		ShiftWidgetPosition (listWidget, 100, 1f);	
		yield return null;
	}
	IEnumerator HideWindow_summon_info_ui() {
		m_UI3DCamera.gameObject.SetActive (false);
		yield return null;
	}

	/// <summary>
	/// Runs only while the credits window is current and stops once another window replaces it.
	/// </summary>
	IEnumerator ShowWindow_credits_ui() {
		if (null == m_WindowPresent || m_WindowPresent.name != "credits_UI") yield break;
		float timeStart = Time.time;
		// Images and texts are sorted by object name, which sets the order in which they fade.
		var listImage = new List<UnityEngine.UI.Image>(m_WindowPresent.transform.GetComponentsInChildren<UnityEngine.UI.Image>());
		listImage.Sort( (UnityEngine.UI.Image a, UnityEngine.UI.Image b)=> {
			return a.name.CompareTo(b.name);
		});
		var listText = new List<UnityEngine.UI.Text>(m_WindowPresent.transform.GetComponentsInChildren<UnityEngine.UI.Text>());
		listText.Sort( (UnityEngine.UI.Text a, UnityEngine.UI.Text b)=> {
			return a.name.CompareTo( b.name );
		});
		while (null != m_WindowPresent && m_WindowPresent.name == "credits_UI") {
			for (int it=0; it<listImage.Count-1; it++) {
				// Image i stays fully visible until about (i + 1.75) / 0.15 s and is gone by (i +
				// 2) / 0.15 s, e.g. image 0 fades between about 11.7 s and 13.3 s. The last image
				// is left out of the loop.
				float fac1 = 2f - Mathf.Clamp((Time.time - timeStart) * 0.15f - it, 0,4);
				listImage[it].color = new Color(0.6f,0.6f,0.6f, Mathf.Clamp01(fac1 * 4));;
			}
			// Text i fades in between 2i and 2i + 2 seconds, e.g. text 3 during seconds 6 to 8.
			float fac2 = (Time.time - timeStart) * 0.5f;
			for (int it=0; it<listText.Count; it++) {
				listText[it].color = new Color(1f, 1f, 1f, Mathf.Clamp01(fac2 - it));
			}
			yield return null;
		}
	}

	// @ Animation TPS
	void FindWidgetTransformList(Transform tr, int depth, ref List<WidgetPosition> listWidget) {
		// Called with depth 1, this collects only the direct children of the given transform,
		// since recursion at depth 2 returns at once.
		if (depth >= 2) return; // breath
		for (int it=0; it<tr.childCount; it++) {
			var child = tr.GetChild(it);
			var item = new WidgetPosition();
			item.widgetTransform = child.GetComponent<RectTransform>();
			item.depth = depth;
			item.position = item.widgetTransform.position;
			// Widgets left of the screen centre slide in from the left, the rest from the right.
			item.isLeft = item.widgetTransform.position.x - 0.5f * Screen.width < 0;
			listWidget.Add( item );
			FindWidgetTransformList(child, depth + 1, ref listWidget);
		}
	}	
	/// <summary>
	/// Moves each widget back toward its recorded position as _time grows; a widget 1000 units wide
	/// or more stays put.
	/// </summary>
	void ShiftWidgetPosition(List<WidgetPosition> listWidget, float _time, float ratio) {
		foreach(var item in listWidget) {
			// Starts after ratio × depth seconds and lasts ratio seconds; the 0.125 power makes it
			// jump most of the way at once. With ratio 0.3 and depth 1, t = 0.45 gives 0.5^0.125 ≈
			// 0.917, about 8% of the screen width still to go.
			float fac = Mathf.Pow(Mathf.Clamp01((_time-ratio*item.depth) / ratio), 0.125f);
			var rtransform = item.widgetTransform;
			if (rtransform.sizeDelta.x < 1000) {
				rtransform.position = item.position + new Vector3((1-fac) * (item.isLeft?-1:1) * Screen.width, 0,0);
			} else {
				rtransform.position = item.position;
			}
		}
	}
	
	/// <summary>
	/// Shows a one-button warning with the given text and optional callback, replacing the waiting
	/// panel.
	/// </summary>
	public void ShowPopupWarnOK( string text, System.Action okdel = null ) {
		ShowWaitingPanel(false);
		// Text and callback are stored before the switch, because the popup's show routine reads
		// m_PopupText at once.
		m_PopupText = text;
		m_PopUpOKDel = okdel;
		ChangeUIScene("warning_1btn");
		Debug.Log(text);
	}

	/// <summary>
	/// Toggles the platform activity indicator and, if present, the full-canvas "waiting_bg" image
	/// by scale.
	/// </summary>
	public void ShowWaitingPanel(bool bShow) {
		if (bShow) {
			Handheld.StartActivityIndicator();
		} else {
			Handheld.StopActivityIndicator();
		}
		var panel = this.FindWidget<RawImage>(m_Canvas.transform, "waiting_bg") as RawImage;
		if (null != panel) {
			panel.rectTransform.localScale = (bShow)? Vector3.one: Vector3.zero;
		}
	}

	/// <summary>
	/// Deletes the shown flag of each listed tutorial so ShowLobbyTutorial will show it again.
	/// </summary>
	public void ResetTutorials( int[] list_classid ) {
		if( null == list_classid || list_classid.Length <= 0 ) return ;
		for (int it=0; it<list_classid.Length; it++) {
			string key = "tutorial" + list_classid[it];
			if (PlayerPrefs.HasKey(key)) {
				PlayerPrefs.DeleteKey(key);
			}
		}
	}
	/// <summary>
	/// Null hides the talk box and returns true. Otherwise the first listed tutorial not yet
	/// flagged is flagged, shown and true returned; when all are flagged it returns false. E.g.
	/// with 30036 seen, the list {30036, 30035} shows 30035.
	/// </summary>
	public bool ShowLobbyTutorial(int[] list_classid = null, bool bReset = false) {
		if (null == list_classid) {
			ShowTalkBox(false, 0, "null");
			return true;
		}
		for (int it=0; it<list_classid.Length; it++) {
			string key = "tutorial" + list_classid[it];
			if (bReset) {
				PlayerPrefs.DeleteKey(key);
			}
			// Only one tutorial is shown per call; the rest wait for later calls.
			if (!PlayerPrefs.HasKey(key) || PlayerPrefs.GetInt(key) == 0) {
				PlayerPrefs.SetInt(key, 1);
				ShowTalkBox(true, list_classid[it], "null", true);
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Opens or closes the talk overlay. Passing the text "null" (any case) hides background, text
	/// box, name and skip button, leaving only the illustration and the button chosen by
	/// OnButtonToLobby.
	/// </summary>
	public void ShowTalkBox( bool bShow, int classid, string text = "null", bool OnButtonToLobby = false) {
		var panel = this.PopupUIScene("talk_waiting", bShow);
		// @ Backpanel
		var bg = FindWidget<Transform>(panel, "panel_bg") as Transform;
		bg.gameObject.SetActive(true);
		// Every part is activated first and then shown or hidden by scale, so the overlay's layout
		// stays intact.
		bg.localScale = (text.ToLower() == "null")? Vector3.zero : Vector3.one;
		// @ talkbox panel
		var talkbox = FindWidget<Transform>(panel, "panel_talkbox") as Transform;
		talkbox.gameObject.SetActive(true);
		talkbox.localScale = (text.ToLower() == "null")? Vector3.zero : Vector3.one;
		// @ button talkbox
		var btn_talkbox = FindWidget<Transform>(panel, "btn_talkbox") as Transform;
		btn_talkbox.gameObject.SetActive(true);
		// Exactly one of the two talk buttons is visible: the lobby one when OnButtonToLobby is
		// true, which OnButtonClick handles by hiding the talk box.
		btn_talkbox.localScale = (OnButtonToLobby)? Vector3.zero: Vector3.one;
		// @ button talkbox_lobby
		var btn_talkbox_lobby = FindWidget<Transform>(panel, "btn_talkbox_lobby") as Transform;
		btn_talkbox_lobby.gameObject.SetActive(true);
		btn_talkbox_lobby.localScale = (! OnButtonToLobby)? Vector3.zero: Vector3.one;
		// @ button talk_skip
		var btn_skip = FindWidget<Transform>(panel, "btn_talk_skip") as Transform;
		btn_skip.gameObject.SetActive(true);
		btn_skip.localScale = (text.ToLower() == "null")? Vector3.zero: Vector3.one;
		
		// @ talk text
		var text_talk = FindWidget<Text>(panel, "text_talk") as Text;
		text_talk.gameObject.SetActive(true);
		text_talk.text = text;
		text_talk.transform.localScale = (text.ToLower() == "null" )? Vector3.zero : Vector3.one;
		// @ character name
		var text_name = FindWidget<Text>(panel, "text_name") as Text;
		text_name.gameObject.SetActive(true);
		text_name.text = DB.GetDBString(classid, "name" + OptionLanguageSurfix);
		text_name.transform.localScale = (text.ToLower() == "null" )? Vector3.zero : Vector3.one;
		
		// @ illust - 30001~30050
		for (int it=30001; it<=30050; it++) {
			// Illustrations image_30001 to image_30050 are checked; one shows when it matches the
			// row's illust_id or the class id itself, so tutorial ids in this range select their
			// own picture.
			var illust = FindWidget<Transform>(panel, "image_" + it) as Transform;
			if (null == illust) continue;
			illust.gameObject.SetActive(true);
			bool bShowIllust = DB.GetDBInteger(classid, "illust_id") == it || classid == it;
			illust.localScale = (bShow && bShowIllust)? Vector3.one: Vector3.zero;
		}
	}

	/// <summary>
	/// Draws the stage-loading popup: map markers by StageMaxClassID, the world's continent, and an
	/// arrow moving from the previous stage to map_classid's stage as fac goes from 0 to 1.
	/// </summary>
	public void ReassembleMapEventUI(int map_classid, float fac) {
		int nowStage = ARPGNetwork.StageMaxClassID;
		if (nowStage < 110000) {
			nowStage = 111010;
		}
		var tr = FindTransform(m_Canvas.transform, "popup_mapevent_UI");
		
		RawImage pointB = this.FindWidget<RawImage>(tr, "point_b") as RawImage;
		RawImage pointC = this.FindWidget<RawImage>(tr, "point_c") as RawImage;
		for (int _mapIndex = 0; _mapIndex<4; _mapIndex++) {
			for (int it=0; it<10; it++) {
				string name = "point_" + ( _mapIndex + 1 ) + "-" + (it+1);
				int selected_stageid = ARPGNetwork.GetStageClassID(_mapIndex, it, 0);
				Transform point = FindTransform( tr, name );
				point.gameObject.SetActive( nowStage >= selected_stageid );
				var point_img = this.FindWidget<RawImage>( tr, name ) as RawImage;
				// The reached stage gets point_c and locked stages point_b; cleared stages keep
				// whatever texture they already had.
				if (nowStage == selected_stageid) {
					point_img.texture = pointC.texture; 
				} else if(nowStage < selected_stageid) {
					point_img.texture = pointB.texture;
				}
			}
		}
		// - Change Chapter Name
		int world_index = DB.GetDBInteger(map_classid, "worldnumber");
		int stage_index = DB.GetDBInteger(map_classid, "stagenumber");
		int prev_index = DB.GetDBInteger(map_classid, "stageprevious");
		// A stageprevious value outside 1 to 10 falls back to the stage before, kept within 1 to
		// 10; stage 1 gives 1, so the arrow stays on one marker.
		if( prev_index < 1 || prev_index > 10) {
			prev_index = Mathf.Clamp(stage_index - 1, 1, 10);
		}
		string stage_name1 = "point_" + world_index + "-" + prev_index;
		string stage_name2 = "point_" + world_index + "-" + (stage_index);
		var scrollview = FindTransform( tr, "ScrollView" );
		var continental = FindTransform( scrollview, "" + world_index);
		scrollview.localPosition = - continental.localPosition;
		var stage1 = FindTransform( scrollview, stage_name1) as RectTransform;
		var stage2 = FindTransform( scrollview, stage_name2) as RectTransform;
		var arrow = FindTransform( scrollview, "progress_pointer" ) as RectTransform;
		if (null != stage1 && null != stage2 && null != arrow) {
			// Moves along the path with fac squared, e.g. fac 0.5 covers a quarter of the way, and
			// sits 10% of its height above it, scaled by the canvas factor.
			arrow.position = (1-fac*fac) * stage1.position + 
				(fac*fac) * stage2.position + 
				new Vector3(0,0.1f*arrow.sizeDelta.y * m_Canvas.scaleFactor,0) ;
		}
	}

	/// <summary>
	/// Running stage number across worlds, e.g. world 2 stage 3 gives (2 − 1) × 10 + 3 = 13, used
	/// as the offset into text rows 410000 and 411000.
	/// </summary>
	int GetStageCount(int stage_classid) {
		var world_index = DB.GetDBInteger(stage_classid, "worldnumber");
		var stage_index = DB.GetDBInteger(stage_classid, "stagenumber");
		return (world_index - 1) * 10 + stage_index;
	}

	/// <summary>
	/// Opens the store page for the game through Application.OpenURL.
	/// </summary>
	void GotoReviewApp() {
		Application.OpenURL("market://details?id=com.example.lobbygame");
	}

	/// <summary>
	/// Reads the stored language, or the device language if none is stored, and rewrites every
	/// managed text on the canvas when it differs from the current one.
	/// </summary>
	void ReassembleLanguage() {
		SystemLanguage read_language = PlayerPrefs.HasKey("LANGUAGE")? (SystemLanguage)PlayerPrefs.GetInt("LANGUAGE"): Application.systemLanguage;
		if (OptionLanguage == read_language) return ;
		OptionLanguage = read_language; 
		// Inactive texts are included so windows not yet shown are also translated.
		var texts = m_Canvas.GetComponentsInChildren<ARPGManagedTextID>(true);
		foreach (var txt in texts) {
			txt.ReplaceText( DB, read_language );
		}
	}

	// @ It means that lobby is finished 
	public void SaveLobbyDataToPrefab() {
		// Hands the lobby choices to the game scene through PlayerPrefs: world, stage, difficulty,
		// stage class id and the party heroes, their skills and summons.
		PlayerPrefs.SetInt("WorldIndex", m_SelectedWorldMapIndex);
		PlayerPrefs.SetInt("StageIndex", m_SelectedStage);
		PlayerPrefs.SetInt("StageDifficulty", m_SelectedDifficulty);
		PlayerPrefs.SetInt("Hero1ClassID", ARPGNetwork.GetPartyHero(0));
		PlayerPrefs.SetInt("Hero2ClassID", ARPGNetwork.GetPartyHero(1));
		PlayerPrefs.SetInt("StageClassID", ARPGNetwork.GetStageClassID(m_SelectedWorldMapIndex, m_SelectedStage, m_SelectedDifficulty));
		int[] skill_list1 = ARPGNetwork.GetCharacterSkill(ARPGNetwork.GetPartyHero(0));
		// Skill keys are written only when the hero has that skill, so a key not written keeps its
		// earlier value.
		if (skill_list1.Length > 0) { PlayerPrefs.SetInt("Hero1Skill1", skill_list1[0]); }
		if (skill_list1.Length > 1) { PlayerPrefs.SetInt("Hero1Skill2", skill_list1[1]); }
		int[] skill_list2 = ARPGNetwork.GetCharacterSkill(ARPGNetwork.GetPartyHero(1));
		if (skill_list2.Length > 0) { PlayerPrefs.SetInt("Hero2Skill1", skill_list2[0]); }
		if (skill_list2.Length > 1) { PlayerPrefs.SetInt("Hero2Skill2", skill_list2[1]); }
		PlayerPrefs.SetInt("Summon1ClassID", ARPGNetwork.GetPartySummon(0));
		PlayerPrefs.SetInt("Summon2ClassID", ARPGNetwork.GetPartySummon(1));
	}

	/// <summary>
	/// Empties the named lobby position and, for a class id above 10000, places that character
	/// there with shadow and weapon and plays its default animation.
	/// </summary>
	GameObject Lobby3DModifyCharacter(string posname, int classid, int weaponid) {
		var dummy = FindTransform( m_LobbyAssemble.transform, posname );
		// Clear child
		List<GameObject> obj_todelete = new List<GameObject>();
		for (int it=0; it<dummy.childCount; it++) { obj_todelete.Add (dummy.GetChild(it).gameObject); }
		foreach( var obj in obj_todelete) { Destroy(obj); }

		// Ids of 10000 or less leave the position empty, which is how
		// ReassembleLobbyCharacter(false) clears every position with 0.
		if (classid <= 10000) { return null; }

		ARMaterialSwap hero = Character01.CreateCharacter( ARPGObjectManager.GetManager().GetOriginalModel( (string)DB.GetDBValue(classid, "model_id") ), base.name );
		Vector3 scaleBuffer = hero.transform.localScale;
		Quaternion rotBuffer = hero.transform.rotation;
		hero.transform.parent = dummy;
		hero.transform.localPosition = Vector3.zero;
		// The model keeps its own scale and combines its starting rotation with the position's
		// rotation.
		hero.transform.rotation = rotBuffer * hero.transform.parent.rotation;
		hero.transform.localScale = scaleBuffer;
		
		string shadow = (string)DB.GetDBValue(classid, "shadow_id");
		GameObject shadowobj = null;
		if (null != shadow && shadow.Length > 0) {
			shadowobj = Instantiate (ARPGObjectManager.GetManager().GetOriginalModel(shadow)) as GameObject;
		}
		Vector3 tempBuffer = shadowobj.transform.localScale;
		shadowobj.transform.parent = dummy;
		shadowobj.transform.localPosition = Vector3.zero;
		shadowobj.transform.localScale = tempBuffer;

		ARPGObjectManager.GetManager().SwapWeapon(hero.transform, DB, weaponid);

		// Play the idle motion
		var anim = hero.gameObject.GetComponent<Animation>();
		anim.Play();
		// The object is named by its class id.
		hero.gameObject.name = "" + classid;
		return hero.gameObject;
	}

	/// <summary>
	/// false hides the 3D background and empties all six positions; true restores ambient light,
	/// places the two party heroes with their weapons at chpos0 and chpos1 and the two summons at
	/// chpos2 and chpos3.
	/// </summary>
	void ReassembleLobbyCharacter(bool bShow) {
		// @ Hero 3d model
		m_Lobby3DBGVisible = bShow;
		if (null != m_Lobby3DBG) {
			m_Lobby3DBG.SetActive( bShow );
		}
		if( ! bShow ) {
			Lobby3DModifyCharacter("chpos0", 0, 0);
			Lobby3DModifyCharacter("chpos1", 0, 0);
			Lobby3DModifyCharacter("chpos2", 0, 0);
			Lobby3DModifyCharacter("chpos3", 0, 0);
			Lobby3DModifyCharacter("chpos4", 0, 0);
			Lobby3DModifyCharacter("chpos5", 0, 0);
			return ;
		}
			
		RenderSettings.ambientLight = m_AmbientColor;
		Lobby3DModifyCharacter("chpos0", ARPGNetwork.GetPartyHero(0), ARPGNetwork.GetCharacterEquip(ARPGNetwork.GetPartyHero(0), ARPGNetwork.EQUIPMENT.WEAPON));
		Lobby3DModifyCharacter("chpos1", ARPGNetwork.GetPartyHero(1), ARPGNetwork.GetCharacterEquip(ARPGNetwork.GetPartyHero(1), ARPGNetwork.EQUIPMENT.WEAPON));
		for (int it=0; it<2; it++) {
			Lobby3DModifyCharacter("chpos" + (2+it), ARPGNetwork.GetPartySummon(it), 0);
		}
	}
				
	/// <summary>
	/// Puts a plain copy of the character model under the named position, scaled by the row's
	/// scale_base percentage times scale; returns null when the position is missing or classid is 0
	/// or less.
	/// </summary>
	GameObject GetAssembledCharacter(string dummy_name, int classid, float scale) {
		Transform dummy = FindTransform( m_LobbyAssemble.transform, dummy_name);
		if (null == dummy) {
			Debug.Log("no p1 object : " + dummy_name);
			return null;
		}
		
		if (classid <= 0) {
			return null;
		}
		dummy.gameObject.SetActive(true);
		float scale_base = DB.GetDBNumber(classid, "scale_base") * 0.01F;
		var obj1 = Instantiate( ARPGObjectManager.GetManager().GetOriginalModel( (string)DB.GetDBValue(classid, "model_id") ) ) as GameObject;
		var tr1 = obj1.transform;
		tr1.parent = dummy;
		tr1.localPosition = Vector3.zero;
		tr1.localScale = scale_base * new Vector3(scale, scale, scale);
		return obj1;
	}

	// Character Shadow
	GameObject GetAssembledCharacterShadow(string dummy_name, int classid, float scale) {
		// Adds the generic shadow model under the named position, scaled by scale_base ×
		// scale_shadow percentages × scale, dropped 0.1 units and tilted 20 degrees.
		Transform dummy = FindTransform( m_LobbyAssemble.transform, dummy_name);
		
		if (classid <= 0) {
			return null;
		}
		float scale_base = DB.GetDBNumber(classid, "scale_base") * 0.01F;
		float scale_shadow = DB.GetDBNumber(classid, "scale_shadow") * 0.01F;
		// Assemble 
		var obj1 = Instantiate( ARPGObjectManager.GetManager().GetOriginalModel( "models/shadow/genshadow01" ) ) as GameObject;
		var tr1 = obj1.transform;
		tr1.parent = dummy;
		tr1.localPosition = new Vector3(0, -0.1f, 0);
		tr1.localScale = scale_base * scale_shadow * new Vector3(scale, scale, scale);
		tr1.rotation = tr1.rotation * Quaternion.Euler(20,0,0);
		return obj1;
	}

	/// <summary>
	/// Compares with Equals; a null or empty array always gives false.
	/// </summary>
	static bool Contains<T>(T[] list, T item) {
		if( null == list || list.Length <= 0 ) return false;
		for( int it=0; it<list.Length; it++) {
			if( list[it].Equals(item) ) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Converts a UI widget into a GUI rectangle with a top-left origin. E.g. centre (400, 300) and
	/// size 200 × 100 at scale 1 give x 300, y Screen.height − 350, width 200, height 100.
	/// </summary>
	void UpdateUI3DCameraView( RectTransform rtr ) {
		if (null == rtr) return ;
		Vector2 size = m_Canvas.scaleFactor * rtr.sizeDelta;
		Vector2 pos = RectTransformUtility.WorldToScreenPoint(m_Canvas.worldCamera, rtr.position);
		m_UI3DCameraRect = new Rect(pos.x - 0.5f * size.x, Screen.height - pos.y - 0.5f * size.y, size.x, size.y);
	}
				
	/// <summary>
	/// Looks among the UI camera's children, inactive ones included, for an object with this name.
	/// </summary>
	GameObject UI3DCameraGetCharacter( string name ) {
		GameObject cameraRoot = m_UI3DCamera.gameObject;
		if (null == cameraRoot) return null;
		{
			Transform tr = FindTransform(cameraRoot.transform, name);
			return (null != tr)? tr.gameObject : null;
		}		
	}
	/// <summary>
	/// Replaces the camera child with this name by a new model of classid, halved in size for big
	/// characters, with optional weapon; renderers start as bVisible says.
	/// </summary>
	GameObject UI3DCameraModifyCharacter( string name, int classid, int weapon_classid = 0, bool bVisible = false ) {
		GameObject cameraRoot = m_UI3DCamera.gameObject;
		if (null == cameraRoot) return null;
		{
			// Destroy completes at the end of the frame, so the old and new objects share the name
			// until then.
			Transform tr = FindTransform(cameraRoot.transform, name);
			if (null != tr) {
				Destroy(tr.gameObject);
			}
		}		
		GameObject model = ARPGObjectManager.GetManager().GetOriginalModel( DB.GetDBString(classid, "model_id") ) ;
		var hero = Character01.CreateCharacter(model, name );
		hero.transform.parent = cameraRoot.transform;
		Character01.CHARSIZE char_size = DB.GetDBEnum<Character01.CHARSIZE>(classid, "char_size");
		float origin_scale = DB.GetDBNumber(classid, "scale_base") * 0.01f;
		// scale_base is a percentage, e.g. 120 gives 1.2, and big characters get half of that.
		hero.transform.localScale = (char_size == Character01.CHARSIZE.big)? origin_scale * 0.5f * Vector3.one: origin_scale * Vector3.one;
		hero.gameObject.SetActive(true);
		if (weapon_classid > 0) {
			ARPGObjectManager.GetManager().SwapWeapon(hero.transform, DB, weapon_classid);
		}
		Renderer[] renders = hero.gameObject.GetComponentsInChildren<Renderer>(true);
		foreach (Renderer rend in renders) { rend.enabled = bVisible; }
		hero.gameObject.GetComponent<Animation>().Play();
		return hero.gameObject;
	}
	/// <summary>
	/// Turns renderers on only for camera children whose names are listed and off for all others;
	/// light objects are skipped, and hidden ones get their rotation reset.
	/// </summary>
	void UI3DCameraShowCharacters(List<string> char_list = null) {
		GameObject cameraRoot = m_UI3DCamera.gameObject;
		if (null == cameraRoot) return ;
		for(int it=0; it<cameraRoot.transform.childCount; it++) {
			bool bVisible = (null != char_list && char_list.Contains(cameraRoot.transform.GetChild(it).name));
			GameObject obj = cameraRoot.transform.GetChild(it).gameObject;
			if (null == obj || null != obj.GetComponent<Light>()) continue;
			Renderer[] renders = obj.GetComponentsInChildren<Renderer>(true);
			foreach (Renderer rend in renders) { rend.enabled = bVisible; }
			if (! bVisible) {
				obj.transform.rotation = Quaternion.Euler(0f, 0f, 0f);
			}
		}
	}

	/// <summary>
	/// Shows the one or two named models, places them along a path set by fac, adds the rotations
	/// and renders the UI camera once into the guide rectangle.
	/// </summary>
	void UI3DCameraRenderHero( string object_name1, string object_name2, float fac, float rotation1, float rotation2, Rect guide, float offsetX = 0, float offsetY = 0 ) {
		if (! Event.current.type.Equals(EventType.Repaint)) return ;

		// @ Show/Hide characters
		List<string> char_list1 = new List<string>();
		// Both names are listed even when one is empty, so a child with an empty name would also
		// be shown.
		char_list1.Add(object_name1); char_list1.Add(object_name2); 
		UI3DCameraShowCharacters(char_list1);

		// @ Character locality & rotation
		GameObject swap_hero = UI3DCameraGetCharacter( object_name1 );
		GameObject swap_effect = UI3DCameraGetCharacter( object_name2 );
		if (null != swap_hero) {
			if (! swap_hero.activeSelf) {
				swap_hero.SetActive(true);
			}
			// At fac 0 the first model sits at (−0.2, −2, 20) and the second at (1.0, −2, 23); at
			// fac 1 they have traded places.
			swap_hero.transform.localPosition = new Vector3(1.2f*fac + 1.0f * Mathf.Sin(fac * Mathf.PI) - 0.2f, -2, 20 + 3 * (fac));
			// The rotation is added on every repaint, so any non-zero value keeps the model
			// turning; OnGUI passes 0.
			swap_hero.transform.localRotation = Quaternion.Euler( 0f, swap_hero.transform.localRotation.eulerAngles.y + rotation1, 0f ); // wise
		}
		if (null != swap_effect) {
			if (! swap_effect.activeSelf) {
				swap_effect.SetActive(true);
			}
			swap_effect.transform.localPosition = new Vector3(1.2f*(1-fac) -1.0f * Mathf.Sin(fac * Mathf.PI) - 0.2f, -2, 20 + 3 * (1-fac));
			swap_effect.transform.localRotation = Quaternion.Euler( 0f, swap_effect.transform.localRotation.eulerAngles.y + rotation2, 0f ); // wise
		}

		// @ UI Rendering
		m_UI3DCamera.enabled = true;
		// The guide has a top-left origin, while pixelRect is measured from the bottom; e.g. y =
		// Screen.height − 350 and height 100 become 250.
		Rect guide2 = guide; // @ y position must be inversed.
		guide2.y = Screen.height - guide2.y - guide2.height;
		m_UI3DCamera.pixelRect = guide2; 
		// The camera is enabled only around this manual Render and disabled again, so it never
		// draws on its own.
		m_UI3DCamera.Render();
		m_UI3DCamera.enabled = false;
	}
	/// <summary>
	/// Like UI3DCameraRenderHero, but may place the model at the effect's "charpos" point and
	/// scales both by fac; the rectangle is used without flipping.
	/// </summary>
	void UI3DCameraRenderItem( string hero_name, string effect_name, float fac, float scale, Rect screensize, float offsetX = 0, float offsetY = 0 ) {
		if (! Event.current.type.Equals(EventType.Repaint)) return ;

		// @ Show/Hide characters
		List<string> char_list1 = new List<string>();
		if (hero_name.Length > 0 ) char_list1.Add(hero_name); 
		if (effect_name.Length > 0 ) char_list1.Add(effect_name); 
		UI3DCameraShowCharacters(char_list1);

		// @ Character locality & rotation
		GameObject hero = UI3DCameraGetCharacter( hero_name );
		GameObject effect = UI3DCameraGetCharacter( effect_name );
		Transform tr_effect = null;
		if (null != hero) {
			if (null != effect) {
				tr_effect = FindTransform(effect.transform, "charpos");
			}
			if (null != tr_effect) {
				hero.transform.position = tr_effect.position;
			} else {
				hero.transform.localPosition = new Vector3(0, 0, 20 + -3 * (fac));
			}
			// Model scale grows from 0 to half of scale as fac goes from 0 to 1, while the effect
			// shrinks from 1 to 0.5.
			hero.transform.localScale = scale * new Vector3(0.5f * fac, 0.5f * fac, 0.5f * fac);
		}
		if (null != effect) {
			effect.transform.localPosition = new Vector3(0, 0, 20 + 3 * (1-fac));
			effect.transform.localScale = new Vector3(1-0.5f*fac, 1-0.5f*fac, 1-0.5f*fac);
		}

		// @ UI Rendering
		m_UI3DCamera.enabled = true;
		m_UI3DCamera.pixelRect = screensize; // @ y position must be inversed.
		m_UI3DCamera.Render();
		m_UI3DCamera.enabled = false;
	}
	/// <summary>
	/// Drops every pending passive upgrade.
	/// </summary>
	void ResetPassiveSkillUpgrade_ForUI() {
		m_PassiveSkillUIBuffer.Clear();
	}
	/// <summary>
	/// Returns the live buffer, not a copy, so later changes are seen by whoever holds it.
	/// </summary>
	Dictionary<int, int> GetPassiveSkillDictionary_ForUI() {
		return m_PassiveSkillUIBuffer;
	}
	/// <summary>
	/// Server level plus pending levels, e.g. 3 on the server and 2 pending gives 5.
	/// </summary>
	int GetPassiveSkillLevel_ForUI(int char_classid, int skillID) {
		int ingame_skill_level = ARPGNetwork.GetCharacterPassiveSkillLevel( char_classid, skillID );
		int ui_skill_buffer_level = (m_PassiveSkillUIBuffer.ContainsKey(skillID))? m_PassiveSkillUIBuffer[skillID]:0;
		return ingame_skill_level + ui_skill_buffer_level ;
	}
	/// <summary>
	/// Sums the cost of every pending level, each priced at its starting level times the unit, e.g.
	/// level 3 with 2 pending costs (3 + 4) × 50 = 350.
	/// </summary>
	int GetSpentMoneyToUpgradePassiveSkill_ForUI(int char_classid)
	{
		int money = 0;
		foreach (int skillID in m_PassiveSkillUIBuffer.Keys) {
			for (int it=0; it<m_PassiveSkillUIBuffer[skillID]; it++) {
				int level = ARPGNetwork.GetCharacterPassiveSkillLevel(char_classid, skillID) + it;
				money += (level ) * UnitMoney_For_Upgrade_PassiveSkill;
			}
		}
		return money;
	}
	/// <summary>
	/// Adds one pending level when the silver covers the cost already pending plus this step.
	/// </summary>
	void AddPassiveSkillUpgrade_ForUI(int char_classid, int skillID) {
		int inuiMoney = GetSpentMoneyToUpgradePassiveSkill_ForUI(char_classid);
		int upgradeMoney = (GetPassiveSkillLevel_ForUI( char_classid, skillID ) * UnitMoney_For_Upgrade_PassiveSkill);

		// E.g. with 400 silver and 350 pending, the next step from level 5 costs 250; 600 exceeds
		// 400, so nothing is added.
		if (ARPGNetwork.MoneySilver >= upgradeMoney + inuiMoney) {
			if (m_PassiveSkillUIBuffer.ContainsKey(skillID)) {
				m_PassiveSkillUIBuffer[skillID]++;
			} else {
				m_PassiveSkillUIBuffer.Add(skillID, 1);
			}
		}
	}

	/// <summary>
	/// Moves to the previous or next story stage and starts it; a delta of 0 restarts the same
	/// stage.
	/// </summary>
	public void StartChainedStage( int delta ) {
		// A value above 10000 is a labyrinth class id stored by StartNewStage, and labyrinths are
		// not chained.
		if (m_SelectedStage > 10000) return ; // @ Labyrinth
		
		// Stepping back from the first stage goes to stage 9 of the previous world, and world 0
		// stays at 0.
		if (delta < 0) {
			m_SelectedStage --;
			if (m_SelectedStage < 0) {
				m_SelectedWorldMapIndex = Mathf.Max(0, m_SelectedWorldMapIndex - 1);
				m_SelectedStage = 9;
			}
		} else if (delta > 0) {
			// Stepping past stage 9 goes to stage 0 of the next world; world index 3 is the
			// ceiling, so after world 3 stage 9 it starts again at world 3 stage 0.
			m_SelectedStage ++;
			if (m_SelectedStage > 9) {
				m_SelectedWorldMapIndex = Mathf.Min(3, m_SelectedWorldMapIndex + 1);
				m_SelectedStage = 0;
			}
		}

		StartNewStage ();
	}

	/// <summary>
	/// Starts the selected stage. With a class id argument that id becomes m_SelectedStage and the
	/// progress check is skipped; without one, a stage beyond StageMaxClassID sends the player back
	/// to the splash.
	/// </summary>
	public void StartNewStage(int selected_stageid = -1) {
		if (selected_stageid >= 0) {
			m_SelectedStage = selected_stageid;
		}
		// Difficulty is settled before the class id is built, so a missing hard row falls back to
		// an easier one.
		m_SelectedDifficulty = AdjustDifficulty(DB, m_SelectedWorldMapIndex, m_SelectedStage, m_SelectedDifficulty);
		int new_stageid = ARPGNetwork.GetStageClassID(m_SelectedWorldMapIndex, m_SelectedStage, m_SelectedDifficulty);
		if (selected_stageid < 0 && new_stageid > ARPGNetwork.StageMaxClassID) {
			ResetUIScene("splash2"); return ;
		}
		// Party limits are applied and the choices saved before loading, so the game scene reads
		// the final party.
		AdjustParty( new_stageid);
		SaveLobbyDataToPrefab();
		// Started by name, so the call goes through Unity's string coroutine lookup rather than
		// the Window_ registry.
		StartCoroutine ("LoadGameScene");
	}

	/// <summary>
	/// Sends the new-stage and DB requests and waits, runs the license check if needed, then either
	/// returns to the previous window on failure or plays the map event and prologue and starts
	/// m_Process01.
	/// </summary>
	IEnumerator LoadGameScene() {
		if( ! m_LoadingStarted ) {
			m_LoadingStarted = true;
			// Captures the screen for the fade that SetFadeTime starts at the end.
			ARFadeScreen.Grab (m_CameraObject);
			int stage_id = ARPGNetwork.GetStageClassID(m_SelectedWorldMapIndex, m_SelectedStage, m_SelectedDifficulty);
			ARPGNetwork.SendPacket_NewStage(stage_id); // @ Login
			ARPGNetwork.SendPacket_DownloadDB();
			Handheld.StartActivityIndicator();
			while(ARPGNetwork.IsNetworkBusy) yield return null;
			// If the license is not yet validated, starts a check and waits up to 10 s for it to
			// finish.
			if( ! CheckAndroidLVL.IsValidated ) {
				var lvl = gameObject.GetComponent<CheckAndroidLVL>() as CheckAndroidLVL;
				if (null != lvl) {
					lvl.TryLVLCheck();
				}
				float timeStart = Time.time;
				while( CheckAndroidLVL.IsBusy && Time.time < timeStart + 10.0f ) yield return null;
				// Stages past 111060 require a validated license; otherwise the application quits
				// and the store page opens.
				if( stage_id > 111060 && ! CheckAndroidLVL.IsValidated ) { // @ Lock First 5 Chapters
					Application.Quit (); GotoReviewApp();
				}
			}
			Handheld.StopActivityIndicator();
			// A failed request pops the back stack instead of starting the stage.
			if( ! ARPGNetwork.LatestPacketIsSucceeded ) {
				ReturnUIScene();
			} else {
				// @ Event image/Bonus screen
				CloseUIScene(); // @ Turn off windows
				// Clears all windows and shows the map event popup, with the arrow still for 1 s
				// and then moving over the next 2 s.
				PopupUIScene("popup_mapevent_UI", true);
				float timeStart = ARUtil.Seconds;
				while (ARUtil.Seconds - timeStart < 3f) {
					// Fac is clamp01((t − 1) × 0.5), e.g. 0 at 1 s, 0.5 at 2 s and 1 at 3 s.
					ReassembleMapEventUI(stage_id, Mathf.Clamp01((ARUtil.Seconds - timeStart - 1.0f) * 0.5f));
					yield return null;
				}
				// @ Prologue cutscene
				if (! string.IsNullOrEmpty(DB.GetDBString(stage_id, "prologue"))) {
					// timeStart was set before the 3 s map event, so waiting until 15 s leaves
					// about 12 s for the prologue's own fade.
					PopupUIScene("popup_mapevent_UI", false);
					PopupUIScene("prologue_cutscene_UI", true);
					while (ARUtil.Seconds - timeStart < 15f) {
						yield return null;
					}
				}
				// @ 
				m_CameraObject.GetComponent<Camera>().enabled = false;
				yield return null;
				// The lobby camera is off for a frame while the music stops, memory is collected
				// and the game process restarts.
				m_JukeBox.Stop();
				System.GC.Collect();
				m_Process01.gameObject.SetActive (true);
				m_Process01.Restart ();
				// Lobby models are removed so they do not stay in the scene during play.
				ReassembleLobbyCharacter( false );
				yield return null;
				m_CameraObject.GetComponent<Camera>().enabled = true;
				yield return null;
				// Both overlays are closed whether or not the prologue was shown.
				PopupUIScene("popup_mapevent_UI", false);
				// @ close cutscene UI
				PopupUIScene("prologue_cutscene_UI", false);
			}
			ARFadeScreen.SetFadeTime (Time.time, 1f);
			// Cleared on both paths, so another stage can be loaded later.
			m_LoadingStarted = false;
			Handheld.StopActivityIndicator();
		}
	}

	/// <summary>
	/// Lets other scripts see whether the login download is still running.
	/// </summary>
	public bool IsDownloadingPacketNow() { return m_DownloadingPacket; }
	/// <summary>
	/// Login download: server URL, then game rules, then notice, then a wait for the license check
	/// of up to 20 s, then login and DB download, then the splash notice is updated.
	/// </summary>
	IEnumerator DownloadCustomPacket() {
		// Runs only when no earlier run has fully succeeded and none is running now, so a failed
		// run can be retried by calling it again.
		if( ! m_DownloadedSuccessfully && ! m_DownloadingPacket ) {
			m_DownloadingPacket = true;
			// Marked as succeeded at the start; each failed step below clears it, while
			// m_DownloadingPacket stays true until the end.
			m_DownloadedSuccessfully = true;
			ShowWaitingPanel(true);
			Handheld.StartActivityIndicator();
			ARPGNetwork.SendPacket_GameServerURL();
			while(ARPGNetwork.IsNetworkBusy) yield return null;
			// Without a server URL the routine stops and clears both flags, leaving the splash to
			// restart the scene.
			if( ! ARPGNetwork.LatestPacketIsSucceeded ) {
				Handheld.StopActivityIndicator();
				ShowWaitingPanel(false);
				m_DownloadedSuccessfully = false;
				m_DownloadingPacket = false;
				yield break;
			}
			WWW _www = new WWW( ARPGNetwork.ServerURL + "json/_gamerule.bin.txt");
			yield return _www;
			if (_www.isDone && _www.error == null) {
				// The downloaded rules are decompressed, read as ASCII text and stored under
				// "PACKET_GAMERULE".
				PlayerPrefs.SetString( "PACKET_GAMERULE", System.Text.Encoding.ASCII.GetString( ARCompression.Decompress(_www.bytes) ) );
			} else {
				// On a failed download the bundled rules are stored instead when they hold more
				// than 5 characters, but the run still counts as failed.
				var json_db = Resources.Load<TextAsset>("textasset/_gamerule");
				if (null != json_db && json_db.text.Length > 5) {
					PlayerPrefs.SetString( "PACKET_GAMERULE", json_db.text );
				}
				m_DownloadedSuccessfully = false;			
			}
			System.GC.Collect(); // @ prevent out of memory 
			Debug.Log("DownloadCustomPacket : 1/2 " + ( m_DownloadedSuccessfully ? string.Empty : _www.error));
			_www.Dispose ();
			// The notice replaces m_TextNotice only on success; a failure keeps the old text and
			// marks the run failed.
			_www = new WWW(ARPGNetwork.GDHostingURL + "test12_notice_u3.txt");
			yield return _www;
			if (_www.isDone && _www.error == null) {
				m_TextNotice = _www.text;
			} else {
				m_DownloadedSuccessfully = false;
			}
			Debug.Log("DownloadCustomPacket : 2/2 " + ( m_DownloadedSuccessfully ? string.Empty : _www.error));
			_www.Dispose ();
			// @ Delay for LVL
			float timeStart = Time.time;
			while( CheckAndroidLVL.IsBusy && Time.time < timeStart + 20.0f ) yield return null;
			// @ 
			ARPGNetwork.SendPacket_Login(SystemInfo.deviceName, "none", CheckAndroidLVL.LVLResponseData, CheckAndroidLVL.LVLSignature); // @Login
			// The login just before this sends the device name and the license check's response
			// and signature; the DB download is queued right after, and both finish before the
			// splash notice is refreshed.
			ARPGNetwork.SendPacket_DownloadDB();
			while(ARPGNetwork.IsNetworkBusy) yield return null;
			var obj = GameObject.Find("pro_pop_UI/splash2");
			if (null != obj) {
				Transform trpanel = FindTransform(obj.transform, "Notice");
				// The same 5-character rule as ShowWindow_splash2 decides whether the notice panel
				// is shown.
				trpanel.localScale = ( m_TextNotice.Length > 5 )? Vector3.one : Vector3.zero;
				Transform tr = FindTransform(obj.transform, "NoticeText");
				Text text = tr.GetComponent<Text>();
				text.text = m_TextNotice;
			}
			Handheld.StopActivityIndicator();
			ShowWaitingPanel(false);
			// Clearing this last releases the splash and wifi windows, which wait on it.
			m_DownloadingPacket = false;
		}
	}
}
