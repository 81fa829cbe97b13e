/*
 * Checks the engine tools one area per numbered section: the game database with its server merge
 * and cache, gzip packets, reflection-based JSON serialization, sprite-sheet and PSD image layouts
 * with keyed motion, 2D drawing and the bitmap font, resource lookup order, sounds, pooled effects
 * and floating numbers, screen fades, material swaps, animation helpers, attack pause and resume,
 * and speed trails. Each test starts with Game.NewScene. Drawing is read back from GL's last
 * batch, whose vertices are in 0..1 screen space with y up. The shared helpers at the end build
 * components, curves, renderers and gzip data, and compare floats within 0.001.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using MiniJSON;
using UnityEngine;
using Xunit;

public class EngineToolsTests
{
	public enum Kind { none, fire, ice }
	/// <summary>
	/// A self-referencing link, a list and an enum let the round trip check nested objects and
	/// lists inside an object.
	/// </summary>
	public class Slot { public int id; public float rate; public Kind kind; public Slot next; public List<int> marks; }
	/// <summary>
	/// Covers each field kind the round trip checks: primitives, enum, lists, an object array, a
	/// nested object, a Vector3, a Texture, primitive arrays and a dictionary.
	/// </summary>
	public class Record
	{
		public int level; public float speed; public string title; public bool boss; public Kind kind;
		public List<int> skills = new List<int>(); public List<Kind> resist = new List<Kind>();
		public Slot[] slots; public Slot main; public Vector3 spot; public Texture icon; public int[] ids; public float[] rates;
		public Dictionary<string, int> levels = new Dictionary<string, int>();
	}

	// ---- 1. game database ----

	[Fact]
	public void BundledDatabaseAnswersLookupsByClassAndColumn()
	{
		Game.NewScene();
		// Dropping the cache makes CreateDB read the bundled database, since a cached server copy
		// would be preferred.
		PlayerPrefs.DeleteKey("gamedatabase_cache");
		var db = ARDBAccess2.CreateDB();
		Assert.Equal(3, db.Version);
		Assert.Equal("Knight Aron", db.GetDBString(30001, "name_en"));
		Assert.Equal(200, db.GetDBInteger(30001, "base_hp"));
		Near(1.5, db.GetDBNumber(40001, "atkrange"));
		// A multi-value column comes back as a list of integers.
		Assert.Equal(new[] { 30001, 30002 }, db.GetDBMultiInteger(111010, "limit_hero"));
		Assert.Equal(new[] { "40011", "40031" }, db.GetDBMultiString(30001, "special_skill"));
		Assert.Equal(Character01.CHARTYPE.weapon, db.GetDBEnum<Character01.CHARTYPE>(70001, "char_type"));
		Assert.True(db.IsExist(111010));
		// A class with no row reports false instead of throwing.
		Assert.False(db.IsExist(111080));
	}

	[Fact]
	public void ServerDatabaseIsMergedCachedAndPreferredAtNextStart()
	{
		Game.NewScene();
		PlayerPrefs.DeleteKey("gamedatabase_cache");
		var db = ARDBAccess2.CreateDB();
		// A server reply without gamedb changes neither the version nor the cache.
		db.AddDBFromServer("{\"version\":5}"); // no gamedb: ignored
		Assert.Equal(3, db.Version);
		Assert.False(PlayerPrefs.HasKey("gamedatabase_cache"));

		// The key 30001001 is class 30001, column 1, which 30000001 names "name". The key 30001016
		// lands in the column the reads below call base_hp.
		string json = "{\"version\":9,\"gamedb\":{\"version\":1,\"30000001\":\"name\",\"30001001\":\"Aron II\",\"30001016\":250.5}}";
		db.AddDBFromServer(json);
		Assert.Equal(9, db.Version);
		Assert.Equal("Aron II", db.GetDBString(30001, "name"));
		Near(250.5, db.GetDBNumber(30001, "base_hp"));
		// The integer read truncates 250.5 to 250.
		Assert.Equal(250, db.GetDBInteger(30001, "base_hp"));
		Assert.Equal("Knight Aron", db.GetDBString(30001, "name_en")); // bundled rows stay
		// The whole server reply is cached word for word, not just the merged rows.
		Assert.Equal(json, PlayerPrefs.GetString("gamedatabase_cache"));

		Game.NewScene();
		var cached = ARDBAccess2.CreateDB();
		// The cache is deleted right after being read, so later tests start from the bundled
		// database.
		PlayerPrefs.DeleteKey("gamedatabase_cache");
		Assert.Equal(9, cached.Version);
		Assert.Equal("Aron II", cached.GetDBString(30001, "name"));
		// At the next start the cached server database replaces the bundled one, so a column only
		// the bundled data had is gone.
		Assert.Null(cached.GetDBValue(30001, "name_en"));
	}

	[Fact]
	public void MissingEmptyAndMixedDatabaseValuesFallBack()
	{
		Game.NewScene();
		PlayerPrefs.DeleteKey("gamedatabase_cache");
		var db = ARDBAccess2.CreateDB();
		// A class with no row reads as 0 instead of failing.
		Assert.Equal(0f, db.GetDBNumber(30003, "base_hp"));
		Assert.Null(db.GetDBString(30001, "no_such_column"));
		Assert.Equal("200", db.GetDBString(30001, "base_hp")); // a number as text
		Assert.Null(db.GetDBMultiInteger(30003, "normal_skill"));
		// An empty cell parses to the enum's none value.
		Assert.Equal(Character01.CHARTYPE.none, db.GetDBEnum<Character01.CHARTYPE>(30001, "dead_effect")); // ''
		Near(40021, db.GetDBNumber(30001, "passive_skill")); // number written as text
		Assert.Equal(new[] { 40001 }, db.GetDBMultiInteger(30001, "normal_skill")); // single number as a list
		Assert.Equal(new[] { 0.8f }, db.GetDBMultiNumber(40001, "startuplocation"));
		// The default separator is a semicolon, and empty or blank items are dropped.
		Assert.Equal(new[] { "1", "2", "3" }, ARDBAccess2.ParseMultiString("1;;2; ;3"));
		Assert.Equal(new[] { "a", "b" }, ARDBAccess2.ParseMultiString("a,b", ","));
	}

	// ---- 2. gzip packets ----

	[Fact]
	public void GzipPacketDecompresses()
	{
		Game.NewScene();
		// The text repeats 100 times so the gzip data is well compressed before decompression.
		string text = string.Concat(Enumerable.Repeat("{\"result\":true,\"gamedb\":{}}", 100));
		Assert.Equal(text, Encoding.UTF8.GetString(ARCompression.Decompress(Gzip(text))));
	}

	// ---- 3. serialization ----

	[Fact]
	public void ObjectRoundTripsThroughJson()
	{
		Game.NewScene();
		var src = new Record
		{
			level = 12, speed = 2.5f, title = "Aron", boss = true, kind = Kind.fire,
			skills = { 40001, 40011 }, resist = { Kind.ice },
			slots = new[] { new Slot { id = 1, rate = 0.5f, kind = Kind.ice } },
			main = new Slot { id = 7, rate = 1.25f, next = new Slot { id = 9 }, marks = new List<int> { 5 } }, spot = new Vector3(1, 2, 3), icon = new Texture2D(1, 1),
			ids = new[] { 3, 4 }, rates = new[] { 0.5f }, levels = { { "fire", 2 } },
		};
		var dict = ARSerialize.Serialize(src);
		// Enums are written by name, not by number.
		Assert.Equal("fire", dict["kind"]);
		Assert.Equal(new object[] { "ice" }, (List<object>)dict["resist"]);
		// Texture fields are left out of the dictionary.
		Assert.False(dict.ContainsKey("icon"));
		object o = new Record();
		// The dictionary passes through MiniJSON text and back, so the fields are rebuilt from
		// JSON's own number and list types. Deserialize fills the object passed by ref.
		ARSerialize.Deserialize(ref o, (Dictionary<string, object>)Json.Deserialize(Json.Serialize(dict)));
		var r = (Record)o;
		Assert.Equal(12, r.level);
		Near(2.5, r.speed);
		Assert.Equal("Aron", r.title);
		Assert.True(r.boss);
		Assert.Equal(Kind.fire, r.kind);
		Assert.Equal(new[] { 40001, 40011 }, r.skills);
		Assert.Equal(new[] { Kind.ice }, r.resist);
		Assert.Equal(1, r.slots[0].id);
		Near(0.5, r.slots[0].rate);
		Assert.Equal(Kind.ice, r.slots[0].kind);
		Assert.Equal(7, r.main.id);
		Near(1.25, r.main.rate);
		Assert.Equal(new Vector3(1, 2, 3), r.spot);
		Assert.Null(r.icon);
		Assert.Equal(new[] { 3, 4 }, r.ids);
		Assert.Equal(new[] { 0.5f }, r.rates);
		Assert.Equal(9, r.main.next.id); // made where the target holds none
		Assert.Equal(new[] { 5 }, r.main.marks);
		Assert.Equal(2, r.levels["fire"]);
	}

	// ---- 4. GUI image layouts ----

	[Fact]
	public void SpriteSheetAndPsdLayoutsBecomeImages()
	{
		Game.NewScene();
		var sheet = new Dictionary<string, ARGUITexture>();
		ARGUIUtil.LoadGUIImages(sheet, "FontImages/GUIText01");
		// The sheet cuts into 36 named images, one per letter and digit checked here.
		Assert.Equal(36, sheet.Count);
		Assert.Equal(256, sheet["a"].image.width);
		Assert.Equal((16f, 16f), (sheet["a"].width, sheet["a"].height)); // size columns 0: the cut's pixels
		// Regions are normalised with y up on a 256 by 64 sheet. "a" is the top-left 16-pixel cut,
		// so its y is 1 - 16/64 = 0.75. "9" is the fourth cut along (x 48/256 = 0.1875) on a lower
		// row.
		RectNear(sheet["a"].region, 0, 0.75, 0.0625, 0.25);
		RectNear(sheet["9"].region, 0.1875, 0.25, 0.0625, 0.25);

		var psd = new Dictionary<string, ARGUITexture>();
		// Loaded at 512 by 512, the layout keeps its own pixel sizes. Each layer is keyed as
		// layout name, slash, layer name.
		ARGUIUtil.LoadGUIPSD(psd, "GUI/_ui/", "mh2statustext", 512, 512);
		Assert.Equal(6, psd.Count);
		var up = psd["mh2statustext/defensive_up"];
		Assert.Equal(new Vector2(0, 128), up.pos);
		Assert.Equal(128f, up.width);
		Assert.Equal(32f, up.height);
		Assert.Equal(1f, up.opacity);
	}

	[Fact]
	public void PsdScalingAndMotionSamplingFollowKeysAndCurve()
	{
		Game.NewScene();
		var psd = new Dictionary<string, ARGUITexture>();
		// 300/512 = 0.5859375 and 100/512 = 0.1953125.
		ARGUIUtil.LoadGUIPSD(psd, "GUI/_ui/", "mh2statustext", 300, 100); // rates 0.5859375, 0.1953125
		float rot, op;
		// The 128-wide layer becomes 128 × 0.5859375 = 75. Its y of 64 becomes 12.5, floored to
		// 12, and its height of 32 becomes 6.25, ceiled to 7.
		RectNear(psd["mh2statustext/attack_speed_up"].SampleMotionInfo(0.3f, out rot, out op), 0, 12, 75, 7); // y 12.5 floored, h 6.25 ceiled
		Assert.Equal(1f, op);
		var big = new Dictionary<string, ARGUITexture>();
		// 3840/512 = 7.5 and 10240/512 = 20, so 128 × 7.5 = 960 and 32 × 20 = 640.
		ARGUIUtil.LoadGUIPSD(big, "GUI/_ui/", "mh2statustext", 3840, 10240); // 128 x 32 at rates 7.5, 20
		Assert.Equal((960f, 640f), (big["mh2statustext/avoid"].width, big["mh2statustext/avoid"].height));

		var img = psd["mh2statustext/stpower_up"];
		// Curve 2 raises progress to a power that depends on the key ahead, as the next samples
		// show.
		img.motionCurve = 2;
		img.AddMotionPosition(0, 0, 32);
		img.AddMotionPosition(1, 100, 32);
		img.AddMotionPosition(2, 100, 132);
		img.AddMotionOpacity(0.5f, 0.2f);
		img.AddMotionScale(2, 2, 0.5f);
		// Sampling outside the keys holds the first or last key's value.
		Near(0, img.GetMotion(-1, ARGUITexture.Motion.TYPE.POSITION)._posX); // before the first key
		Near(132, img.GetMotion(3, ARGUITexture.Motion.TYPE.POSITION)._posY); // after the last
		Near(25, img.GetMotion(0.5f, ARGUITexture.Motion.TYPE.POSITION)._posX); // 0.5^2 (two keys ahead)
		float x, y, w, h;
		var rc = img.SampleMotionInfo(1.5f, out x, out y, out w, out h, out rot, out op);
		Near(102.7107, y); // 0.5^(1/2) (one key ahead)
		Near(2, w);
		Near(0.2, op);
		Assert.Equal(0f, rot);
		// The 2× scale is applied about the image's centre.
		RectNear(rc, 62.5, 104.4607, 150, 3.5); // scaled about its centre
	}

	[Fact]
	public void ReloadImageReplacesOnlyForANewAsset()
	{
		Game.NewScene();
		var images = new Dictionary<string, ARGUITexture>();
		ARGUIUtil.ReloadImage(images, "banner", "FontImages/", "GUIText01_img");
		var first = images["banner"];
		Assert.Equal(256f, first.width);
		Assert.Equal(64f, first.height);
		// The same asset again keeps the existing entry and its size, even with new sizes given.
		ARGUIUtil.ReloadImage(images, "banner", "FontImages/", "GUIText01_img", 10, 10);
		Assert.Same(first, images["banner"]);
		Assert.Equal(256f, first.width);

		// A carrier texture of 32 by 16 gives the new asset.
		Add<ARImageCarrier>("carrier").Add("GUI/icon02", new Texture2D(32, 16));
		// Only the width is given, so the height comes from the texture.
		ARGUIUtil.ReloadImage(images, "banner", "GUI/", "icon02", 48);
		Assert.Equal("icon02", images["banner"].assetname);
		Assert.Equal(48f, images["banner"].width);
		Assert.Equal(16f, images["banner"].height);
		// An asset that cannot be found removes the entry.
		ARGUIUtil.ReloadImage(images, "banner", "GUI/", "missing");
		Assert.False(images.ContainsKey("banner"));
	}

	[Fact]
	public void ReloadImageWwwDownloadsPastAMissingImage()
	{
		Game.NewScene();
		var images = new Dictionary<string, ARGUITexture>();
		string url = Game.Server.BaseUrl + "app/images/";
		// A failed download still leaves an entry with no image and progress 0, as checked at the
		// end.
		ARGUIUtil.ReloadImageWWW(images, "missing", url, "nosuch");
		// A width of 0 means the downloaded image's width is used; the height of 12 is kept.
		ARGUIUtil.ReloadImageWWW(images, "banner", url, "banner01", 0, 12);
		var banner = images["banner"];
		Assert.Null(banner.image);
		Assert.Equal(0f, banner.progress);
		Assert.True(Game.Wait(() => banner.image != null), "the banner never arrived");
		Assert.Equal(4, banner.image.width);
		Assert.Equal(4f, banner.width);
		Assert.Equal(12f, banner.height);
		Assert.Equal(1f, banner.progress);
		Assert.Null(images["missing"].image);
		Assert.Equal(0f, images["missing"].progress);
	}

	// ---- 5. 2D drawing and bitmap font ----

	[Fact]
	public void ImagesAreDrawnImmediatelyAndInBatches()
	{
		Game.NewScene();
		ARUtil.GetManager();
		var img = new ARGUITexture { image = new Texture2D(64, 32), width = 64, height = 32 };
		// Drawn centred at the screen's middle on 960 by 640, the 64 by 32 image spans x 448 to
		// 512 and y 304 to 336. y is flipped into 0..1.
		ARUtil.DrawImage(new Vector2(480, 320), img, true);
		var v = GL.LastBatchVertices;
		XY(v[0], 448 / 960.0, 1 - 304 / 640.0);
		XY(v[2], 512 / 960.0, 1 - 336 / 640.0);
		XY(GL.LastBatchTexCoords[0], 0, 1);
		Assert.Same(img.image, GL.LastBatchTexture);

		var tex = new Texture2D(8, 8);
		// Both pushes share one texture, so they are drawn as one batch of 8 vertices. The first
		// takes the right half of the texture with half alpha.
		ARUtil.PushImage(new Rect(0, 0, 96, 64), tex, new Rect(0.5f, 0, 0.5f, 1), new Color(1, 1, 1, 0.5f));
		ARUtil.PushImage(new Rect(96, 64, 96, 64), tex);
		ARUtil.FlushImages();
		v = GL.LastBatchVertices;
		Assert.Equal(8, v.Length);
		XY(v[0], 0, 1);
		// A rect of 96 by 64 from the origin ends at 0.1 of the width and 0.9 of the flipped
		// height.
		XY(v[2], 0.1, 0.9);
		XY(v[6], 0.2, 0.8);
		XY(GL.LastBatchTexCoords[0], 0.5, 1);
		XY(GL.LastBatchTexCoords[3], 0.5, 0);
		Near(0.5, GL.LastBatchColors[0].a);
		Near(1, GL.LastBatchColors[4].a);
		ARUtil.FlushImages();
		// A flush draws and empties the queue, so a second flush draws nothing.
		Assert.Empty(GL.LastBatchVertices); // drawn once

		// an additive push blends its own frame only
		var additive = (Material)typeof(ARUtil).GetField("mtlGUIImageAdd", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		ARUtil.PushImage(new Rect(0, 0, 96, 64), tex, new Rect(0, 0, 1, 1), Color.white, 0, 1, Vector2.zero, true);
		ARUtil.FlushImages(true);
		Assert.Same(tex, additive.mainTexture);
		additive.mainTexture = null;
		ARUtil.PushImage(new Rect(0, 0, 96, 64), tex);
		// A plain push flushed in additive mode still goes through the normal batch and leaves the
		// additive material untouched.
		ARUtil.FlushImages(true);
		Assert.Same(tex, GL.LastBatchTexture);
		Assert.Null(additive.mainTexture);

		ARUtil.Font1.AddText(new Rect(100, 200, 300, 100), "ab c\nd", Color.red, 1, false);
		ARUtil.FlushFonts();
		v = GL.LastBatchVertices; // a, b, c, d from FontImages/GUIText01 (margin 66)
		Assert.Equal(16, v.Length);
		XY(v[0], 166 / 960.0, 1 - 200 / 640.0);
		XY(v[4], 182 / 960.0, 1 - 200 / 640.0);
		XY(v[8], 203 / 960.0, 1 - 200 / 640.0);
		XY(v[12], 166 / 960.0, 1 - 216 / 640.0);
		XY(GL.LastBatchTexCoords[0], 0, 1);
		Assert.Equal(Color.red, GL.LastBatchColors[0]);
		Assert.Equal(256, GL.LastBatchTexture.width);

		// centred, each line is measured as it is drawn: spaces of 5, a wrap at the box's width
		ARUtil.Font1.AddText(new Rect(100, 200, 40, 100), "a b\nabcde", Color.red, 1, true);
		ARUtil.FlushFonts();
		v = GL.LastBatchVertices;
		// "a b" measures 16 + 5 + 16 = 37 in a 40-wide box, so it starts 1.5 in at 167.5, and "b"
		// 21 further at 188.5.
		Assert.Equal(new[] { 167.5, 188.5, 166, 170 }, new[] { v[0], v[4], v[8], v[20] }.Select(p => Math.Round(p.x * 960, 1)));
	}

	[Fact]
	public void DrawingFollowsScreenSizeRotationAndBatchGrowth()
	{
		Game.NewScene();
		ARUtil.GetManager();
		var img = new ARGUITexture { image = new Texture2D(64, 32), width = 64, height = 32 };
		try
		{
			// On a portrait screen the scale is height / 1136, so a 64-pixel image draws 64 ×
			// 1280/1136 pixels wide.
			Screen.SetResolution(640, 1280, false); // portrait: height / 1136
			Game.Frames(1);
			ARUtil.DrawImage(new Vector2(320, 640), img, true);
			Near(64 * (1280 / 1136.0) / 640, GL.LastBatchVertices[1].x - GL.LastBatchVertices[0].x);

			// On a landscape screen the scale is 1280/640 = 2. The 64 by 32 image doubles around
			// (960, 640), so its corner is at (896, 608).
			Screen.SetResolution(1920, 1280, false); // landscape: height / 640
			Game.Frames(1);
			ARUtil.DrawImage(new Vector2(960, 640), img, true);
			XY(GL.LastBatchVertices[0], 896 / 1920.0, 1 - 608 / 1280.0);
			ARUtil.DrawImage(new Rect(0, 0, 1920, 1280), img.image, new Rect(0, 0, 1, 1), Color.white, 90);
			// The quarter turn keeps the image's pixel aspect, so the rotated full screen
			// overhangs: half of 1280/1920 across and half of 1920/1280 up.
			XY(GL.LastBatchVertices[0], 0.5 - 0.5 * 1280 / 1920, 0.5 - 0.5 * 1920 / 1280); // aspect kept

			var before = GL.LastBatchVertices;
			ARUtil.DrawImage(Vector2.zero, new ARGUITexture(), true);
			Assert.Same(before, GL.LastBatchVertices); // no image, nothing drawn

			var tex = new Texture2D(8, 8);
			// Twelve quads push the batch to 48 vertices. v[46] is the last quad's bottom-right at
			// (120, 10).
			for (int i = 0; i < 12; i++) ARUtil.PushImage(new Rect(i * 10, 0, 10, 10), tex);
			ARUtil.FlushImages();
			Assert.Equal(48, GL.LastBatchVertices.Length);
			XY(GL.LastBatchVertices[46], 120 / 1920.0, 1 - 10 / 1280.0);
		}
		finally { Screen.SetResolution(960, 640, false); }
	}

	// ---- 6. resources ----

	[Fact]
	public void ImageCarrierSuppliesTexturesToGuiLoading()
	{
		Game.NewScene();
		var carrier = Add<ARImageCarrier>("carrier");
		// Adding the carrier renames its object to the system name.
		Assert.Equal(ARImageCarrier.SystemName, carrier.gameObject.name);
		var sheet = new Texture2D(128, 32);
		carrier.Add("FontImages/GUIText01_img", sheet);
		var images = new Dictionary<string, ARGUITexture>();
		ARGUIUtil.LoadGUIImages(images, "FontImages/GUIText01");
		Assert.Same(sheet, images["a"].image);
		// The carrier's 128 by 32 texture replaces the sheet, so the 16-pixel cut of "a" becomes
		// 0.125 wide and 0.5 high, and y = 1 - 16/32.
		RectNear(images["a"].region, 0, 0.5, 0.125, 0.5);
		Assert.Equal(1f, ARResource.GetDownloadProgress());
	}

	[Fact]
	public void ResourcesComeFromCarrierThenPatchBundlesThenResources()
	{
		Game.NewScene();
		var carrier = Add<ARImageCarrier>("carrier");
		var tex = new Texture2D(8, 8);
		carrier.Add("GUI/icon", tex);
		// The carrier keeps the first texture added under a name.
		carrier.Add("GUI/icon", new Texture2D(2, 2)); // first one stays
		carrier.Add("SoundClip/touch", tex);
		Assert.Same(tex, ARResource.Load("GUI/icon", typeof(Texture2D)));
		// The carrier holds only textures, so a sound request falls through to the next source.
		Assert.IsType<AudioClip>(ARResource.Load("SoundClip/touch", typeof(AudioClip))); // carrier holds textures only

		// On a platform other than iOS or Android no bundle is fetched, yet after one frame the
		// version counts as cached and progress is complete.
		ARResource.AddAB("http://127.0.0.1/patch01", 2); // not iOS/Android: no bundle
		Game.Frames(1);
		Assert.True(ARResource.IsCachedAB("http://127.0.0.1/patch01", 2));
		Assert.Equal(1f, ARResource.GetDownloadProgress());

		UnityEngine.Object.DestroyImmediate(carrier.gameObject);
		// With the carrier gone, the icon has no source, while the sheet still comes from
		// Resources.
		Assert.Null(ARResource.Load("GUI/icon", typeof(Texture2D)));
		Assert.Equal(256, ((Texture)ARResource.Load("FontImages/GUIText01_img", typeof(Texture))).width);

		// a phone: the patch bundle, a zip laid out as Resources/ served on 127.0.0.1, comes before Resources
		var zip = new MemoryStream();
		using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
		{
			using (var w = new StreamWriter(archive.CreateEntry("textasset/notice.txt").Open())) w.Write("patched");
			using (var w = archive.CreateEntry("FontImages/GUIText01_img.png").Open())
				w.Write(Encoding.Latin1.GetBytes("\x89PNG\r\n\x1a\n\0\0\0\rIHDR\0\0\0\x10\0\0\0\x10"));
		}
		// Listening on port 0 makes the system pick a free port, which is read and released for
		// the HTTP listener below.
		var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		probe.Start();
		var url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port + "/";
		probe.Stop();
		var server = new System.Net.HttpListener();
		server.Prefixes.Add(url);
		server.Start();
		// Answers one request with the zip's bytes, and then closes the response.
		server.GetContextAsync().ContinueWith(t => t.Result.Response.Close(zip.ToArray(), false));
		Environment.SetEnvironmentVariable("UNITY_PLATFORM", "Android");
		try
		{
			ARResource.AddAB(url + "patch01", 2);
			// Progress is 0 while the bundle is still downloading.
			Assert.Equal(0f, ARResource.GetDownloadProgress());
			Assert.True(Game.Wait(() => ARResource.GetDownloadProgress() == 1f));
			Assert.True(ARResource.IsCachedAB(url + "patch01", 2));
			// Being cached depends on the version, so version 3 of the same URL is not cached.
			Assert.False(ARResource.IsCachedAB(url + "patch01", 3));
			// The lookup ignores case and the file extension, so "TextAsset/Notice" finds
			// "textasset/notice.txt" in the bundle.
			Assert.Equal("patched", ((TextAsset)ARResource.Load("TextAsset/Notice", typeof(TextAsset))).text);
			Assert.Equal(16, ((Texture)ARResource.Load("FontImages/GUIText01_img", typeof(Texture))).width);
			// The bundle has no sound, so the clip still comes from Resources.
			Assert.IsType<AudioClip>(ARResource.Load("SoundClip/touch", typeof(AudioClip)));
		}
		finally
		{
			Environment.SetEnvironmentVariable("UNITY_PLATFORM", null);
			server.Close();
		}
	}

	// ---- 7. sounds ----

	[Fact]
	public void SoundClipsAreCachedAndPlayedOnce()
	{
		Game.NewScene();
		var clip = ARSound.Get("hit01");
		Near(0.1, clip.length); // 1600 bytes at 16000 bytes/s
		Assert.Same(clip, ARSound.Get("hit01"));
		var src = Add<AudioSource>("src");
		ARSound.Play(src, "Touch");
		// Names are matched without regard to case, and the clip's name is lower case.
		Assert.Equal("touch", src.lastOneShot.name);
		// An unknown clip plays nothing, so the last one-shot stays "touch".
		ARSound.Play(src, "nosuch");
		Assert.Equal("touch", src.lastOneShot.name);
		ARSound.Clear();
		// Clear empties the cache, so the next Get builds a new clip.
		Assert.NotSame(clip, ARSound.Get("hit01"));
	}

	[Fact]
	public void SoundGuidePlaysClipsInDelayOrder()
	{
		Game.NewScene();
		var guide = Add<AREffectSoundGuide>("guide");
		guide.m_SoundsToPlay = new[]
		{
			new AREffectSoundGuide.SoundClip { delay = 0.6f, assetname = "Touch" },
			new AREffectSoundGuide.SoundClip { delay = 0.25f, assetname = "nosuch" },
			new AREffectSoundGuide.SoundClip { delay = 0f, assetname = "hit01" },
		};
		Game.Frames(1, 0.1f); // starts at 0.1
		var src = guide.GetComponent<AudioSource>();
		// Clips play by their delay from the guide's start, not by array order: hit01 at 0 plays
		// first.
		Assert.Equal("hit01", src.lastOneShot.name);
		Game.Frames(4, 0.1f); // 0.5
		// At 0.5, only 0.4 seconds have passed since the start, short of touch's 0.6, and the
		// missing clip at 0.25 plays nothing.
		Assert.Equal("hit01", src.lastOneShot.name);
		Game.Frames(4, 0.1f); // 0.9
		Assert.Equal("touch", src.lastOneShot.name);
	}

	// ---- 8. effects ----

	[Fact]
	public void EffectFollowsCurvesFacesCameraAndReturnsToPool()
	{
		Game.NewScene();
		AREffect.ClearInstances();
		var cam = Add<Camera>("cam");
		// The effect faces the camera tagged as main, whose yaw of 30 it copies below.
		cam.gameObject.tag = "MainCamera";
		cam.transform.rotation = Quaternion.Euler(0, 30, 0);
		var curve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 2));
		var fx = AREffect.CreateInstance("Effect/Hit01", new Vector3(1, 0, 2), 90f, 0, true, curve);
		Near(0.5, fx._timeDuration); // the clip's length
		Assert.True(fx._object.GetComponent<Animation>().IsPlaying("hit"));
		Game.Frames(1, 0.25f);
		Vec(new Vector3(1, 0, 1), fx._object.transform.position); // +1 along x, turned 90 degrees
		Near(30, fx._object.transform.eulerAngles.y);
		Game.Frames(1, 0.3f);
		// Past the clip's 0.5-second length the effect is deactivated and parked under the pool's
		// manager object.
		Assert.False(fx._object.activeSelf);
		Assert.Same(GameObject.Find("SystemEffectManager").transform, fx._object.transform.parent);

		// The name is matched without regard to case, so the pooled object is reused, reactivated
		// and unparented.
		var again = AREffect.CreateInstance("effect/hit01", Vector3.zero, 0f);
		Assert.Same(fx._object, again._object);
		Assert.True(again._object.activeSelf);
		Assert.Null(again._object.transform.parent);

		// the pool goes with its manager: after it is destroyed the effect is built anew
		AREffect.RemoveInstance(again._object.name);
		UnityEngine.Object.Destroy(GameObject.Find("SystemEffectManager"));
		Game.Frames(1);
		var fresh = AREffect.CreateInstance("effect/hit01", Vector3.zero, 0f);
		Assert.NotSame(fx._object, fresh._object);
		Assert.True(fresh._object.activeSelf);
	}

	[Fact]
	public void FloatingNumbersRiseFadeAndExpire()
	{
		Game.NewScene();
		AREffect.ClearInstances();
		ARUtil.GetManager();
		AREffect.AddImageEffect("hp", AREffect.TYPE.SMALLHEALNUMBER, "12", 1f, 100, 200, Color.green);
		// AREffect.FlushImages only queues the number images into ARUtil. ARUtil.FlushImages then
		// draws them.
		AREffect.FlushImages();
		ARUtil.FlushImages();
		var v = GL.LastBatchVertices;
		Assert.Equal(8, v.Length);
		XY(v[0], 151.6 / 960, 1 - 428.75 / 640); // centred on 66 + 100, 14.4 px digits
		XY(v[4], 163.12 / 960, 1 - 428.75 / 640); // next digit 0.8 wide further
		XY(GL.LastBatchTexCoords[0], 0.1, 0.99999);
		XY(GL.LastBatchTexCoords[7], 0.2, 0.66666);
		Assert.Equal(new Color(0, 1, 0, 1), GL.LastBatchColors[0]);
		Assert.Same(ARResource.Load("GUI/UINumber002", typeof(Texture)), GL.LastBatchTexture); // the project's own sheet

		Game.Frames(1, 0.5f);
		AREffect.FlushImages();
		ARUtil.FlushImages();
		XY(GL.LastBatchVertices[0], 151.6 / 960, 1 - 386.0 / 640); // 190 * 0.45 * 0.5 up
		// Half a second in, the number has risen and faded to alpha 0.75.
		Near(0.75, GL.LastBatchColors[0].a);

		Game.Frames(1, 0.6f);
		AREffect.FlushImages();
		ARUtil.FlushImages();
		// At 1.1 seconds the number has expired and nothing is drawn.
		Assert.Empty(GL.LastBatchVertices);
	}

	[Fact]
	public void NumberTextPlacesSpacesAndLetters()
	{
		Game.NewScene();
		AREffect.ClearInstances();
		ARUtil.GetManager();
		AREffect.AddImageEffect("miss", AREffect.TYPE.SMALLHEALNUMBER, "1 a", 1f, 100, 200, Color.green);
		AREffect.FlushImages();
		ARUtil.FlushImages();
		var v = GL.LastBatchVertices;
		Assert.Equal(8, v.Length);
		XY(v[0], 144.4 / 960, 1 - 428.75 / 640);
		// a letter: one space on, pulled back 0.2 * 10/9 after a digit, lower half, 10/9 wide
		XY(v[4], 167.12 / 960, 1 - 442.25 / 640);
		XY(v[6], 183.12 / 960, 1 - 453.5 / 640);
		XY(GL.LastBatchTexCoords[4], 2 * 0.33333 * 0.33333, 0.66666);
		XY(GL.LastBatchTexCoords[6], 3 * 0.33333 * 0.33333, 0.66666 - 1 / 6.0);
		Assert.Equal(Color.white, GL.LastBatchColors[4]);
	}

	// ---- 9. screen grab and fade ----

	[Fact]
	public void GrabbedScreenFadesOut()
	{
		Game.NewScene();
		var cam = Add<Camera>("cam");
		// Grab renders the camera once into the fade texture and then clears the camera's target
		// again.
		ARFadeScreen.Grab(cam.gameObject);
		Assert.Equal(1, cam.renderCount);
		Assert.Null(cam.targetTexture);
		ARFadeScreen.SetFadeTime(Time.time, 1);
		Game.Frames(1, 0.25f);
		Assert.Same(ARFadeScreen.GetManager().m_RenderTexture, GL.LastBatchTexture);
		// Fading over 1 second from now, alpha falls linearly: 0.25 seconds in leaves 0.75.
		Near(0.75, GL.LastBatchColors[0].a);
		// The grabbed screen is drawn as a full-screen quad.
		XY(GL.LastBatchVertices[0], 0, 1);
		XY(GL.LastBatchVertices[2], 1, 0);
		Game.Frames(1, 1f);
		// When the fade ends, its manager object is deactivated.
		Assert.False(ARFadeScreen.GetManager().gameObject.activeSelf);
	}

	[Fact]
	public void FadeWaitsForItsStartThenScalesAndRotates()
	{
		Game.NewScene();
		ARFadeScreen.SetFadeTime(0.5f, 1, 0, 1, 2, 1, 90, 0);
		var before = GL.LastBatchVertices;
		Game.Frames(1, 0.25f);
		// Before the start time at 0.5 nothing is drawn, so the last batch is unchanged.
		Assert.Same(before, GL.LastBatchVertices);
		Game.Frames(1, 0.75f); // half way: alpha 0.5, scale 1.5, 45 degrees
		Near(0.5, GL.LastBatchColors[0].a);
		double k = 1.5 * Math.Sqrt(0.5);
		XY(GL.LastBatchVertices[0], 0.5 + k * (-0.5 - 0.5 * 640 / 960.0), 0.5 + k * (-0.5 * 960 / 640.0 + 0.5));
	}

	// ---- 10. silhouette material ----

	[Fact]
	public void MaterialSwapShowsSilhouetteThenReverts()
	{
		Game.NewScene();
		var boss = Boss();
		var swap = boss.AddComponent<ARMaterialSwap>();
		var body = boss.GetComponentInChildren<SkinnedMeshRenderer>();
		var origin = body.sharedMaterial;
		// A FIXED swap shows the silhouette in red at alpha 0.8 for 0.5 seconds.
		swap.SwapMaterial(0.5f, Color.red, ARMaterialSwap.TYPE.FIXED, 0.8f);
		var sil = body.sharedMaterial;
		Assert.NotSame(origin, sil);
		Assert.Equal("Custom01/Image/Silhouette2D", sil.shader.name);
		Assert.Equal(new Color(1, 0, 0, 0.8f), sil.color);
		Game.Frames(1, 0.25f);
		Assert.Same(sil, body.sharedMaterial);
		Game.Frames(1, 0.3f);
		// At 0.55 seconds the original material is back.
		Assert.Same(origin, body.sharedMaterial);
	}

	[Fact]
	public void AlphaFlowBlinkBusySwapAndRevert()
	{
		Game.NewScene();
		var boss = Boss();
		var swap = boss.AddComponent<ARMaterialSwap>();
		var body = boss.GetComponentInChildren<SkinnedMeshRenderer>();
		var origin = body.sharedMaterial;
		swap.SwapMaterial(1f, Color.red, ARMaterialSwap.TYPE.ALPHAFLOW, 0.8f);
		var sil = body.sharedMaterial;
		Game.Frames(1, 0.25f);
		// ALPHAFLOW fades the alpha over the duration: 0.8 × (1 - 0.25) = 0.6.
		Near(0.6, sil.color.a);
		// A swap requested while one is running is ignored, so blue never arrives.
		swap.SwapMaterial(1f, new Color(0, 0, 1, 1), ARMaterialSwap.TYPE.FIXED, 1f); // busy: ignored
		Assert.Equal(0f, sil.color.b);
		// Revert restores the original material at once, without waiting for the duration.
		swap.RevertSwapMaterial();
		Assert.Same(origin, body.sharedMaterial);

		swap.SwapMaterial(1f, Color.white, ARMaterialSwap.TYPE.BLINK, 1f);
		Game.Frames(1, 0.05f);
		// BLINK shows the original and the silhouette in turn: at 0.05 the original, at 0.15 the
		// silhouette, and after the duration the original again.
		Assert.Same(origin, body.sharedMaterial);
		Game.Frames(1, 0.1f);
		Assert.Same(sil, body.sharedMaterial);
		Game.Frames(1, 1f);
		Assert.Same(origin, body.sharedMaterial);
	}

	// ---- 11. animation helpers ----

	[Fact]
	public void AnimationHelpersAnimateTransformsMaterialsAndOutline()
	{
		Game.NewScene();
		var beat = Helper<AnimationHelperHeartBeat>("beat");
		beat.transform.localScale = new Vector3(2, 2, 2);
		var fl = Helper<AnimationHelperItemFloating>("float");
		fl.transform.localPosition = new Vector3(1, 0, 0);
		fl.m_FloatScale = new Vector3(0, 2, 0);
		fl.m_TimeScalePosition = 100;
		fl.m_TimeScaleRotation = 40;
		var lt = Helper<AnimationHelperLocalTransform>("duration");
		lt.Duration = 1;
		lt.PositionX = Line(0, 2);
		lt.RotationY = Line(0, 1);
		lt.ScaleY = Line(1, 3);
		var tb = Helper<AnimationHelperLocalTransformTimeBased>("time");
		tb.PositionY = Line(0, 1);
		var uv = Helper<AnimationHelperTextureUV>("uv");
		uv.Coordinate_X_Speed = 0.5f;
		var uvMat = Renderer(uv).sharedMaterial;
		var snap = Helper<AnimationHelperTextureUVSnap>("snap");
		snap.UVSnap_X_Count = 4;
		snap.UVSnap_Y_Count = 2;
		snap.UVSnap_Speed = 1;
		var snapRenderer = Renderer(snap);
		var outline = new GameObject("outline").AddComponent<UnityEngine.UI.Outline>();
		outline.gameObject.AddComponent<AnimationHelperUIOutlineAlpha>().m_TimeMultiplier = 0.5f;

		// The first frame starts the helpers, so the next frame's 0.4 seconds is their elapsed
		// time.
		Game.Frames(1, 0.1f); // helpers start
		Game.Frames(1, 0.4f); // time 0.5, 0.4 s in
		Near(2.2, beat.transform.localScale.x);
		Vec(new Vector3(1, 2 * (float)Math.Sin(0.5), 0), fl.transform.localPosition);
		Near(5, fl.transform.localEulerAngles.y);
		// At 0.4 of a 1-second duration: position x 0 to 2 gives 0.8, rotation 0 to 1 turns gives
		// 144 degrees, and scale y 1 to 3 gives 1.8.
		Near(0.8, lt.transform.localPosition.x);
		Near(144, lt.transform.localEulerAngles.y);
		Vec(new Vector3(1, 1.8f, 1), lt.transform.localScale);
		Near(0.4, tb.transform.localPosition.y);
		Near(0.2, uv.GetComponent<Renderer>().sharedMaterial.mainTextureOffset.x);
		Near(0, uvMat.mainTextureOffset.x); // the original material is left alone
		// Four by two frames at one per 0.1 second: 0.4 seconds reaches frame index 3, at offset
		// 3/4 = 0.75 on the first row.
		XY(snapRenderer.sharedMaterial.mainTextureOffset, 0.75, 0); // frame 3 of 8
		XY(snapRenderer.sharedMaterial.mainTextureScale, 0.25, 0.5);
		Near(0.5 + 0.5 * Math.Sin(Math.PI / 4), outline.effectColor.a);
	}

	[Fact]
	public void TransformHelpersRestoreAndHideWhenTimeIsUp()
	{
		Game.NewScene();
		var lt = Helper<AnimationHelperLocalTransform>("duration");
		lt.Duration = 1;
		lt.HideAfterFinish = true;
		lt.PositionX = Line(0, 2);
		lt.transform.localPosition = new Vector3(5, 0, 0);
		var r1 = lt.gameObject.AddComponent<MeshRenderer>();
		var rep = Helper<AnimationHelperLocalTransform>("repeat");
		rep.Duration = 1;
		rep.Repeat = true;
		rep.PositionX = Line(0, 2);
		var tb = Helper<AnimationHelperLocalTransformTimeBased>("time");
		tb.HideAfter = 0.5f;
		tb.PositionY = Line(0, 1);
		var r2 = tb.gameObject.AddComponent<MeshRenderer>();

		Game.Frames(1, 0.1f);
		Game.Frames(1, 1.3f); // 1.3 s in
		// Once time is up, HideAfterFinish puts the position back to its starting 5 and turns the
		// renderer off.
		Near(5, lt.transform.localPosition.x);
		Assert.False(r1.enabled);
		// Repeating, 1.3 seconds is 0.3 into the second round: 0.3 × 2 = 0.6.
		Near(0.6, rep.transform.localPosition.x); // 0.3 into its second round
		Near(0, tb.transform.localPosition.y);
		Assert.False(r2.enabled);

		// Restart switches the renderer back on and counts from the given time. Half a second adds
		// 1 to the starting 5.
		lt.Restart(Time.time); // as a reused effect does
		Assert.True(r1.enabled);
		Game.Frames(1, 0.5f);
		Near(6, lt.transform.localPosition.x);
	}

	[Fact]
	public void TextureHelpersStopAndHideAfterTheirDuration()
	{
		Game.NewScene();
		var uv = Helper<AnimationHelperTextureUV>("uv");
		uv.Coordinate_X_Speed = 0.5f;
		uv.Coordinate_Duration = 1;
		uv.Coordinate_HideAfterDuration = true;
		uv.Coordinate_Alpha = Line(1, 0);
		var ru = Renderer(uv);
		AnimationHelperTextureUVSnap snap = null, hide = null;
		foreach (bool hiding in new[] { false, true })
		{
			var s = Helper<AnimationHelperTextureUVSnap>("snap");
			s.UVSnap_X_Count = 4;
			s.UVSnap_Y_Count = 2;
			s.UVSnap_Speed = 1;
			s.UNSnap_Duration = 1;
			s.UVSnap_HideAfterDuration = hiding;
			Renderer(s);
			if (hiding) hide = s; else snap = s;
		}
		Game.Frames(1, 0.1f);
		Game.Frames(1, 0.4f);
		Near(0.2, ru.sharedMaterial.mainTextureOffset.x);
		// The alpha curve falls from 1 to 0, so 0.4 seconds in leaves 0.6.
		Near(0.6, ru.sharedMaterial.color.a);

		Game.Frames(1, 1f); // 1.4 s in
		// After the duration the offset stays at 0.2 and the renderer is turned off.
		Near(0.2, ru.sharedMaterial.mainTextureOffset.x);
		Assert.False(ru.enabled);
		XY(snap.GetComponent<Renderer>().sharedMaterial.mainTextureOffset, 0.75, 0.5); // last frame
		Assert.True(snap.GetComponent<Renderer>().enabled);
		Assert.False(hide.GetComponent<Renderer>().enabled);
		// The hiding helper is left on its first-row frame instead of advancing to the last one.
		XY(hide.GetComponent<Renderer>().sharedMaterial.mainTextureOffset, 0.75, 0);
	}

	// ---- 12. attack pause and resume ----

	[Fact]
	public void AttackAnimationPausesAndResumes()
	{
		Game.NewScene();
		var boss = Boss();
		var anim = boss.GetComponent<Animation>();
		anim.Play("attack01");
		anim["attack01"].speed = 1.5f;
		anim["attack01"].time = 0.2f;
		boss.transform.rotation = Quaternion.Euler(0, 30, 0);
		var helper = new ARAnimationResumeHelper();
		// Pause records the playing clip with its speed, time and the object's rotation, together
		// with the given value. Resume restores them and returns that value.
		helper.Pause(anim, 0.7f);
		anim.Play("idle");
		anim["attack01"].speed = 1;
		anim["attack01"].time = 0;
		boss.transform.rotation = Quaternion.Euler(0, 90, 0);

		Assert.Equal(0.7f, helper.Resume(anim));
		Assert.True(anim.IsPlaying("attack01"));
		Assert.Equal(1.5f, anim["attack01"].speed);
		Assert.Equal(0.2f, anim["attack01"].time);
		Near(30, boss.transform.eulerAngles.y);
		// Once resumed, nothing is saved, so a second Resume returns 0.
		Assert.Equal(0f, helper.Resume(anim));

		anim.clips.Add(new AnimationClip { name = "skill01", length = 1 });
		// A clip is recorded only once its name has been added to the helper.
		helper.AddClipName("skill01");
		anim.Play("skill01");
		helper.Pause(anim, 0.4f);
		anim.Play("idle");
		Assert.Equal(0.4f, helper.Resume(anim));
		Assert.True(anim.IsPlaying("skill01"));
	}

	// ---- 13. speed trails ----

	[Fact]
	public void SpeedTrailSpawnsWhenMovingAndFollows()
	{
		Game.NewScene();
		var runner = new GameObject("runner");
		runner.AddComponent<SpeedEffect>();
		// Moving 2 units every 0.05 seconds is 40 units per second, fast enough to spawn one
		// trail.
		for (int i = 1; i <= 3; i++) { runner.transform.position = new Vector3(i * 2, 0, 0); Game.Frames(1, 0.05f); } // 40 units/s
		var trails = Trails();
		Assert.Single(trails);
		var offset = trails[0].transform.position - runner.transform.position;
		Assert.InRange(offset.x, -0.5f, 0.5f);
		Assert.InRange(offset.y, 0f, 1.9f);
		Assert.InRange(offset.z, -0.5f, 0.5f);
		runner.transform.position = new Vector3(4, 0, 0);
		Game.Frames(1, 0.05f);
		// While following, the trail keeps its offset from the runner.
		Vec(runner.transform.position + offset, trails[0].transform.position);

		Game.Frames(1, 1.3f); // 1.5 s: half a second of following is over, it lingers
		runner.transform.position = new Vector3(4.1f, 0, 0);
		Game.Frames(1, 0.05f);
		Assert.Single(Trails());
		Vec(new Vector3(4, 0, 0) + offset, trails[0].transform.position); // no longer following
		Game.Frames(1, 0.3f); // 1.85 s > 0.65 + 1
		Assert.Empty(Trails());

		var still = new GameObject("still");
		still.transform.position = new Vector3(50, 0, 0);
		still.AddComponent<SpeedEffect>();
		Game.Frames(3, 0.05f);
		Assert.Empty(Trails()); // standing still away from the origin
	}

	// ---- shared bits ----

	static T Add<T>(string name) where T : Component { return new GameObject(name).AddComponent<T>(); }

	// A helper component with every curve set, so unset ones evaluate to nothing.
	static T Helper<T>(string name) where T : Component
	{
		var h = Add<T>(name);
		foreach (var f in typeof(T).GetFields())
			if (f.FieldType == typeof(AnimationCurve)) f.SetValue(h, new AnimationCurve());
		return h;
	}

	static Renderer Renderer(Component c)
	{
		var r = c.gameObject.AddComponent<MeshRenderer>();
		// Each renderer gets its own new material, so tests can tell whether a helper changed this
		// one or a copy.
		r.sharedMaterial = new Material(Shader.Find("Custom01/Image/Additive"));
		return r;
	}

	// Straight from v0 at 0 to v1 at 1.
	static AnimationCurve Line(float v0, float v1)
	{
		// Both keys take the line's slope as their tangents, so the curve stays straight between
		// them.
		return new AnimationCurve(new Keyframe(0, v0, v1 - v0, v1 - v0), new Keyframe(1, v1, v1 - v0, v1 - v0));
	}

	static GameObject Boss() { return (GameObject)UnityEngine.Object.Instantiate(Resources.Load("models/bossmob01")); }

	static List<GameObject> Trails()
	{
		// Trails are found by their instantiated clone name, including inactive ones.
		return Resources.FindObjectsOfTypeAll(typeof(GameObject)).Cast<GameObject>().Where(g => g.name == "speedtrail(Clone)").ToList();
	}

	internal static byte[] Gzip(string text)
	{
		using (var ms = new MemoryStream())
		{
			// The gzip stream is disposed before ToArray, so its trailer is already in the buffer.
			using (var gz = new GZipStream(ms, CompressionLevel.Optimal)) gz.Write(Encoding.UTF8.GetBytes(text));
			return ms.ToArray();
		}
	}

	/// <summary>
	/// Compares within an absolute tolerance of 0.001.
	/// </summary>
	static void Near(double expected, double actual) { Assert.Equal(expected, actual, 1e-3); }
	static void XY(Vector3 v, double x, double y) { Near(x, v.x); Near(y, v.y); }
	static void Vec(Vector3 e, Vector3 a) { Near(e.x, a.x); Near(e.y, a.y); Near(e.z, a.z); }
	static void RectNear(Rect r, double x, double y, double w, double h) { Near(x, r.x); Near(y, r.y); Near(w, r.width); Near(h, r.height); }
}
