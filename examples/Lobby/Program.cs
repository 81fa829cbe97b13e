// Host example: Unity would load the lobby scene; this does Unity's part and no more. It starts the game-server
// stand-in, builds the objects that the lobby's start and a stage's start read, and runs the player loop: the lobby
// downloads the rule and notice, logs in and downloads the DB, then starts the first stage as its start button does,
// the battle runs to its end, and what the lobby and the server hold after it is printed.
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Program
{
    static GameObject UI(string name, GameObject parent, params Type[] components)
    {
        var types = new Type[components.Length + 1];
        types[0] = typeof(RectTransform);
        components.CopyTo(types, 1);
        var go = new GameObject(name, types);
        go.transform.SetParent(parent.transform);
        return go;
    }

    static bool Run(Func<bool> until, int maxFrames)
    {
        for (int frame = 0; frame < maxFrames && !PlayerLoop.QuitRequested; frame++)
        {
            PlayerLoop.Frame(1f / 30f);
            if (until()) return true;
            System.Threading.Thread.Sleep(1);
        }
        return false;
    }

    static void PrintState(string title)
    {
        Console.WriteLine("== " + title + ": stage max " + ARPGNetwork.StageMaxClassID + ", silver " + ARPGNetwork.MoneySilver + ", gold " + ARPGNetwork.MoneyGold);
        foreach (int classid in ARPGNetwork.GetPartyList())
        {
            var ch = ARPGNetwork.GetCharacter(classid);
            Console.WriteLine("   " + classid + " level " + ch.level + " exp " + ch.experience + " hp " + ch.hitpoint + "/" + ch.hitpoint_max);
        }
    }

    // The objects that the lobby's start and a stage's start read, as the lobby scene holds them.
    public static SceneLobby03 BuildLobbyScene()
    {
        var cameraObject = new GameObject("Main Camera", typeof(Camera), typeof(AudioSource));
        var jukebox = new GameObject("JukeBox", typeof(AudioSource));
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        UI("pro_UI", canvas);
        var popups = UI("pro_pop_UI", canvas);
        UI("pro_talkbox", canvas);
        UI("errormessage_text", canvas, typeof(Text));
        UI("waiting_bg", canvas, typeof(RawImage));
        var mapEvent = UI("popup_mapevent_UI", popups);
        UI("point_b", mapEvent, typeof(RawImage));
        UI("point_c", mapEvent, typeof(RawImage));
        UI("chapter_info", mapEvent, typeof(Text));
        var continent = UI("1", UI("ScrollView", mapEvent));
        for (int world = 1; world <= 4; world++)
            for (int stage = 1; stage <= 10; stage++) UI("point_" + world + "-" + stage, continent, typeof(RawImage));
        mapEvent.SetActive(false);
        new GameObject("EventSystem", typeof(EventSystem));
        var assemble = new GameObject("LobbyAssemble");
        for (int it = 0; it < 6; it++) new GameObject("chpos" + it).transform.SetParent(assemble.transform);
        var ui3dCamera = new GameObject("UI3DCamera", typeof(Camera));
        var processObject = new GameObject("Process01");
        processObject.SetActive(false);
        var process = processObject.AddComponent<ARPGProcess01>();

        var lobbyObject = new GameObject("Lobby", typeof(CheckAndroidLVL));
        var lobby = lobbyObject.AddComponent<SceneLobby03>();
        lobby.m_Process01 = process;
        lobby.m_CameraObject = cameraObject;
        lobby.m_UI3DCamera = ui3dCamera.GetComponent<Camera>();
        lobby.m_LobbyAssemble = assemble;
        lobby.m_JukeBox = jukebox.GetComponent<AudioSource>();
        return lobby;
    }

    static int Main()
    {
        var server = GameServerStandIn.GameServer.Start();
        Environment.SetEnvironmentVariable("ARPG_GDHOSTING_URL", server.BootstrapUrl);
        PlayerPrefs.SetInt("SETUP_VERSION", 1); // a returning player: the language is chosen
        PlayerPrefs.SetInt("LANGUAGE", (int)SystemLanguage.English);

        var lobby = BuildLobbyScene();
        var processObject = lobby.m_Process01.gameObject;

        bool ok = Run(() => Time.frameCount > 2 && !lobby.IsDownloadingPacketNow() && !ARPGNetwork.IsNetworkBusy, 3000);
        PrintState("logged in" + (ok ? string.Empty : " (timed out)"));

        lobby.StartNewStage();
        ok = ok && Run(() => processObject.activeSelf, 3000);
        float battleStart = Time.time;
        ok = ok && Run(() => !processObject.activeSelf && !ARPGNetwork.IsNetworkBusy, 30000);
        int stage = PlayerPrefs.GetInt("StageClassID"); // the stage played: after its result stage_now is the progress
        Console.WriteLine("== battle of stage " + stage + " ended after " + (Time.time - battleStart).ToString("F1") + " s of game time: "
            + (ARPGNetwork.IsQuestJustCompleted(stage) ? "won" : "lost") + (ok ? string.Empty : " (timed out)"));
        PrintState("after the stage");

        PlayerLoop.Reset();
        server.Stop();
        return ok ? 0 : 1;
    }
}
