/*
 * Draws 2D images and bitmap-font text with Unity's immediate-mode GL API in normalized
 * orthographic space, scaled from a fixed design resolution to the current screen. A hidden
 * GameObject that GetManager finds or creates holds the shared static materials made in Awake, and
 * its Update recomputes the static scale factors sh, sw and marginw each frame. DrawImage sends
 * one quad at once. PushImage instead queues quads into per-texture ARUtil_ImageStock batches,
 * which FlushImages draws in first-use order and then empties. GUIFont keeps its own glyph batches
 * and rebuilds them only when the text phrases queued between its Draw calls change.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ARUtil : MonoBehaviour {
	
	private static Material mtlGUIImageD = null;		// 2値／フォント描画のため
	private static Material mtlGUIImageA = null;		// 透明度付きのフォント描画のため
	private static Material mtlGUIImageAdd = null;		// 加算合成
	
	private static Material mtlGUITextureD = null;		// 2値描画
	private static Material mtlGUITextureA = null;		// 透明度付き描画
	private static Material mtlGUITextureVCA = null;	// 頂点の不透明度と透過テクスチャー
	
	public static GUIFont	Font1;
	
	public static bool	DebugMode = false;
	
	//-------------------------------------------------
    /** 時間（秒） */
    public static float Seconds {
        // DateTime ticks are 100 ns, so dividing by 10,000,000 gives seconds since this class's
        // static fields were initialized; 25,000,000 elapsed ticks read as 2.5.
        get {
            return (System.DateTime.Now.Ticks - _TicksStart)/10000000.0f;
        }
    }
    private static long _TicksStart = System.DateTime.Now.Ticks;
    

	//-------------------------------------------------
    /** インスタンス */
    private static ARUtil Instance = null;
	/// <summary>
	/// A found object that already has an ARUtil is returned as is. One without the component is
	/// destroyed and replaced by a new object, and only that newly created component is stored in
	/// Instance.
	/// </summary>
	public static ARUtil GetManager()
    {
        if (Instance != null) return Instance;

        GameObject go = GameObject.Find("SystemRenderUtil");
        ARUtil manager = null;

        if (go != null){
            manager = go.GetComponent<ARUtil>();
            }

        if (go != null && manager != null) return manager;

        if (go != null) GameObject.Destroy(go);

        go = new GameObject("SystemRenderUtil");
        // AddComponent runs Awake before it returns, so the materials and Font1 exist by the time
        // the manager is handed back.
        go.AddComponent< ARUtil >();
        manager = go.GetComponent<ARUtil>();
        Instance = manager;
        
        return manager;
    }

    /// <summary>
    /// Creates the shared materials every drawing path chooses from, then runs Update once so sh,
    /// sw and marginw match the screen before anything is drawn.
    /// </summary>
    private void Awake()
    {
		mtlGUIImageD      = new Material( Shader.Find("Custom01/Image/Decal")  );
		mtlGUIImageA      = new Material( Shader.Find("Custom01/Image/AlphaBlended")  );
		mtlGUIImageAdd    = new Material( Shader.Find("Custom01/Image/Additive")  );
		
		mtlGUITextureD = new Material( Shader.Find("Custom01/Image/TextureDecal")  );
		mtlGUITextureA = new Material( Shader.Find("Custom01/Image/TextureAlphaBlended") );
		mtlGUITextureVCA = new Material( Shader.Find("Custom01/Image/TextureVtxColorAlphaBlended") );
		
		Update();
		
		// FlushImages and FlushFonts both call Font1.Draw, so they depend on this object being
		// built here.
		Font1	= new GUIFont( "FontImages/GUIText01" );
    }

    /// <summary>
    /// Releases the materials made in Awake and clears the cache, so the next GetManager call
    /// builds a fresh manager.
    /// </summary>
    void OnDestroy()
    {
		GameObject.Destroy( mtlGUIImageD );
		GameObject.Destroy( mtlGUIImageA );
		GameObject.Destroy( mtlGUIImageAdd );
		
		GameObject.Destroy( mtlGUITextureD );
		GameObject.Destroy( mtlGUITextureA );
		GameObject.Destroy( mtlGUITextureVCA );

        Instance = null;
    }

    /// <summary>
    /// Maps the screen to a design height: screens narrower than 9:16 scale from a 1136-pixel-high
    /// layout, all others from 640, with sw kept equal to sh so images keep their aspect.
    /// </summary>
    void Update()
    {
	    // The test uses integer division. For 750x1334, 16*750/1334 = 8, which is below 9, so sh =
	    // 1334/1136 ≈ 1.174.
	    if( (16*Screen.width/Screen.height) < 9 )
	    {
	    	sh = Screen.height/1136.0f;
			sw = sh;
			// This is also integer arithmetic. For 750x1334, (750 - 1334*9/16)/9 = (750-750)/9 =
			// 0.
			marginw = (Screen.width-Screen.height*9/16)/9;
		}
		else
		{
			sh = Screen.height/640.0f;
			sw = sh;
			marginw = (Screen.width-Screen.height*9/16)/9;
		}
    }
    
	/// <summary>
	/// Pixels per design unit. They stay 1 until Update has run.
	/// </summary>
	public static float	sh	= 1;
	public static float	sw	= 1;
	/// <summary>
	/// Extra width beyond a 9:16 area, divided by 9. For 1920x1080, (1920 - 607)/9 = 145. It is
	/// negative on screens narrower than 9:16.
	/// </summary>
	public static float	marginw	= 0;
	
	/// <summary>
	/// Converts a screen pixel into design units by undoing the scale and subtracting marginw from
	/// x; y is only divided.
	/// </summary>
	public static Vector2 GetNormalizedScreenPoint( Vector2 _pt )
	{
		return new Vector2( _pt.x/sw - marginw , _pt.y/sh );
	}
	
	/// <summary>
	/// z passes through unchanged, so depth from a WorldToScreenPoint result is kept.
	/// </summary>
	public static Vector3 GetNormalizedScreenPoint( Vector3 _pt )
	{
		return new Vector3( _pt.x/sw - marginw , _pt.y/sh , _pt.z );
	}
	
	public static Vector3 WorldToScreenPoint( Camera _camera , Vector3 _pos )
	{
		return GetNormalizedScreenPoint( _camera.WorldToScreenPoint(_pos) );
	}
	/// <summary>
	/// Size used to normalize pixel rectangles: the target texture of Camera.current when there is
	/// one, otherwise the screen, so drawing during a render-texture pass maps onto that texture.
	/// </summary>
	public static int RenderTargetWidth
	{
		get
		{
			if(( Camera.current != null )&&( Camera.current.targetTexture != null ))
				return Camera.current.targetTexture.width;
			return Screen.width;
		}
	}
	public static int RenderTargetHeight
	{
		get
		{
			if(( Camera.current != null )&&( Camera.current.targetTexture != null ))
				return Camera.current.targetTexture.height;
			return Screen.height;
		}
	}
	
	/// <summary>
	/// Rotates and scales a point about _center in 0..1 ortho space. Because x and y are normalized
	/// by different sizes, the cross terms are converted by the height/width ratio so the rotation
	/// stays circular in pixels. On a 2000x1000 target, a y offset of 1 turned 90° becomes an x
	/// offset of -0.5.
	/// </summary>
	private static Vector3 RotateVertex(
		Vector3 _p , Vector3 _center ,
		float _cos , float _sin , float _scale )
	{
		Vector3 rp = _p-_center;
		return new Vector3 {
			x= _scale * ( _cos * rp.x - _sin * rp.y *RenderTargetHeight/ RenderTargetWidth ),
			y= _scale * ( _sin * rp.x *RenderTargetWidth/ RenderTargetHeight + _cos * rp.y ),
			z= _p.z } + _center;
	}

	/// <summary>
	/// Draws a texture at its own size scaled by sw and sh. pos is in pixels and marks the top-left
	/// corner, or the center when alignCenter is set.
	/// </summary>
	public static void DrawImage( Vector2 pos , ARGUITexture tex , bool alignCenter ,
		float rot = 0 , float scale = 1 )
	{
		DrawImage( pos , tex , alignCenter , Color.white , rot , scale );
	}
	public static void DrawImage( Vector2 pos , ARGUITexture tex , bool alignCenter ,
		Color col , float rot = 0 , float scale = 1 )
	{
		if(( tex == null )||( tex.image == null )) return;
		float gsw = sw;
		float gsh = sh;
		Rect dr;
		if( alignCenter )
		{
			// A 100x50 texture with sw = sh = 2, centered at (400,300), gives the rect
			// (300,250,200,100).
			dr = new Rect( pos.x-tex.width*0.5f*gsw , pos.y-tex.height*0.5f*gsh ,
				tex.width*gsw , tex.height*gsh );
		}
		else
		{
			dr = new Rect( pos.x , pos.y , tex.width*gsw , tex.height*gsh );
		}
		DrawImage( dr , tex.image , new Rect(0,0,1,1) , col , rot , scale , Vector2.zero );
	}
	
	public static void DrawImage( Rect dst, Texture tex)
	{
		DrawImage(dst, tex, new Rect(0, 0, 1, 1), Color.white, 0, 1.0f , Vector2.zero );
	}
	public static void DrawImage( Rect dst, Texture tex, Rect src )
	{
		DrawImage(dst, tex, src, Color.white, 0, 1.0f , Vector2.zero );
	}
	public static void DrawImage( Rect dst, Texture tex, Color color)
	{
		DrawImage(dst, tex, new Rect(0, 0, 1, 1), color, 0, 1.0f , Vector2.zero );
	}
	public static void DrawImage( Rect dst, Texture tex, Rect src, Color color)
	{
		DrawImage(dst, tex, src, color, 0, 1.0f , Vector2.zero );
	}
	public static void DrawImage(Rect dst, Texture tex, Rect src, Color color, float rotation)
	{
		DrawImage(dst, tex, src, color, rotation, 1.0f , Vector2.zero );
	}
	
	/// <summary>
	/// Draws one quad at once, without batching. dst is in pixels with y growing downward; each
	/// corner is divided by the render target size and y is flipped to 1 - y to fit GL.LoadOrtho's
	/// bottom-left 0..1 space. rotation is in degrees about the rect center shifted by rot_offset,
	/// and src is a UV rectangle.
	/// </summary>
	public static void DrawImage(Rect dst, Texture tex, Rect src,
			Color color, float rotation, float scale , Vector2 rot_offset )
	{
		// Ensures the manager exists, and with it the materials set below.
		ARUtil.GetManager();

		float rw = 1.0f / RenderTargetWidth;
		float rh = 1.0f / RenderTargetHeight;
		
		Vector2 center = new Vector2( 0.5f*(dst.xMin+dst.xMax) , 0.5f*(dst.yMin+dst.yMax) );
		center += rot_offset;
		float cos = Mathf.Cos(rotation*Mathf.Deg2Rad);
		float sin = Mathf.Sin(rotation*Mathf.Deg2Rad);
		
		Vector3	cv	= new Vector3( center.x*rw 				, 1.0f - center.y*rh 			, 0);
		Vector3	v0	= new Vector3( dst.x*rw 				, 1.0f - dst.y*rh 				, 0);
		Vector3	v1	= new Vector3( (dst.x+dst.width)*rw 	, 1.0f - dst.y*rh 				, 0);
		Vector3	v2	= new Vector3( (dst.x+dst.width)*rw 	, 1.0f - (dst.y+dst.height)*rh 	, 0);
		Vector3	v3	= new Vector3( dst.x*rw 				, 1.0f - (dst.y+dst.height)*rh 	, 0);
		
		GL.PushMatrix();
		
		// Debug mode swaps the image for a faint red untextured quad on the additive material,
		// showing where each image lands.
		if( DebugMode ) {
			color = new Color( 1.0f , 0.1f , 0.1f , 0.1f*color.a );
			mtlGUIImageAdd.mainTexture = null;
   			mtlGUIImageAdd.SetPass(0);
		} else if(( tex!=null )&&( tex.GetType()== typeof(Texture2D) )) {
			Texture2D ttex = (Texture2D)tex;
			if(( color.a<1.0f )|| ttex.format == TextureFormat.Alpha8 ||
					ttex.format == TextureFormat.ARGB4444 ||
					ttex.format == TextureFormat.RGBA32 ||
					ttex.format == TextureFormat.ARGB32 ||
					ttex.format == TextureFormat.PVRTC_RGBA2 ||
					ttex.format == TextureFormat.PVRTC_RGBA4 ) {
				mtlGUIImageA.mainTexture = tex;
   				mtlGUIImageA.SetPass(0);
   			} else {
				mtlGUIImageD.mainTexture = tex;
   				mtlGUIImageD.SetPass(0);
   			}
		} else if( color.a<1.0f ) {
			mtlGUIImageA.mainTexture = tex;
   			mtlGUIImageA.SetPass(0);
		} else {
			mtlGUIImageD.mainTexture = tex;
   			mtlGUIImageD.SetPass(0);
		}
			
 		// LoadOrtho after PushMatrix maps 0..1 onto the viewport, and PopMatrix restores the
 		// caller's matrices.
 		GL.LoadOrtho();
 		
		GL.Begin(GL.QUADS);
		// The screen-top corners v0 and v1 take UV y = src.y + src.height because UV v grows
		// upward; this keeps the image from drawing upside down.
		GL.Color(color);GL.TexCoord (new Vector3 (src.x, src.y+src.height, 0));
		GL.Vertex( RotateVertex( v0 , cv , cos , sin , scale ) );
		GL.Color(color);GL.TexCoord (new Vector3 (src.x+src.width, src.y+src.height, 0));
		GL.Vertex( RotateVertex( v1 , cv , cos , sin , scale ) );
		GL.Color(color);GL.TexCoord (new Vector3 (src.x+src.width, src.y, 0));
		GL.Vertex( RotateVertex( v2 , cv , cos , sin , scale ) );
		GL.Color(color);GL.TexCoord (new Vector3 (src.x, src.y, 0));
		GL.Vertex( RotateVertex( v3 , cv , cos , sin , scale ) );
		
		GL.End();	
		
		GL.PopMatrix();
	}
	
	/// <summary>
	/// Places the quad the same way as the matching DrawImage overload, but queues it into a batch
	/// instead of drawing it.
	/// </summary>
	public static void PushImage( Vector2 pos , ARGUITexture tex , bool alignCenter ,
		float rot = 0 , float scale = 1 )
	{
		PushImage( pos , tex , alignCenter , Color.white , rot , scale , false );
	}
	public static void PushImage( Vector2 pos , ARGUITexture tex , bool alignCenter ,
		Color col , float rot = 0 , float scale = 1 , bool bAdditive = false )
	{
		if(( tex == null )||( tex.image == null )) return;
		float gsw = sw;
		float gsh = sh;
		Rect dr;
		if( alignCenter )
		{
			dr = new Rect( pos.x-tex.width*0.5f*gsw , pos.y-tex.height*0.5f*gsh ,
				tex.width*gsw , tex.height*gsh );
		}
		else
		{
			dr = new Rect( pos.x , pos.y , tex.width*gsw , tex.height*gsh );
		}
		PushImage( dr , tex.image , new Rect(0,0,1,1) , col , rot , scale , Vector2.zero , bAdditive );
	}
	
	public static void PushImage( Rect dst, Texture tex)
	{
		PushImage( dst, tex, new Rect(0, 0, 1, 1), new Color( 1,1,1,1 ), 0, 1.0f , Vector2.zero , false);
	}
	public static void PushImage( Rect dst, Texture tex, Rect src )
	{
		PushImage( dst, tex, src, new Color( 1,1,1,1 ), 0, 1.0f , Vector2.zero , false);
	}
	public static void PushImage( Rect dst, Texture tex, Color color)
	{
		PushImage( dst, tex, new Rect(0, 0, 1, 1), color, 0, 1.0f , Vector2.zero , false);
	}
	public static void PushImage( Rect dst, Texture tex, Rect src, Color color)
	{
		PushImage( dst, tex, src, color, 0, 1.0f , Vector2.zero , false);
	}
	public static void PushImage( Rect dst, Texture tex, Rect src, Color color, float rotation)
	{
		PushImage( dst, tex, src, color, rotation, 1.0f , Vector2.zero , false);
	}
	/// <summary>
	/// Appends a quad to the batch for tex, creating the batch on first use. tex must not be null,
	/// because Hashtable rejects null keys. Batches draw in the order their textures were first
	/// seen, not in call order, so overlapping images of different textures layer by first use.
	/// </summary>
	public static void PushImage(Rect dst, Texture tex, Rect src,
			Color color, float rotation, float scale , Vector2 rot_offset , bool bAdditive )
	{
		ARUtil_ImageStock	imageStock;
		if( !hashGUIImageBlock.ContainsKey( tex ) )
		{
			imageStock = new ARUtil_ImageStock( tex );
			hashGUIImageBlock.Add( tex , imageStock );
			arrayGUIImageBlock.Add( imageStock );
		}
		ARUtil_ImageStock block = (ARUtil_ImageStock)hashGUIImageBlock[ tex ];
		block.AddImage( dst , tex , src , color , rotation , scale , rot_offset , bAdditive );
	}
	
	/// <summary>
	/// Creates an empty batch ahead of time, fixing the texture's place in the draw order before
	/// any image is pushed. Null is ignored.
	/// </summary>
	public static void ReserveImage( ARGUITexture guitex )
	{
		if( guitex == null ) return;
		ReserveImage( guitex.image );
	}
	public static void ReserveImage( Texture tex )
	{
		if( tex == null ) return;
		ARUtil_ImageStock	imageStock;
		if( !hashGUIImageBlock.ContainsKey( tex ) )
		{
			imageStock = new ARUtil_ImageStock( tex );
			hashGUIImageBlock.Add( tex , imageStock );
			arrayGUIImageBlock.Add( imageStock );
		}
	}
	
	public static void FlushFonts()
	{
		Font1.Draw();
	}
	
	/// <summary>
	/// Draws every image batch and then empties it for the next frame, keeping the batch objects
	/// and their arrays. Unless onlyImages is set, text is drawn last, over the images.
	/// </summary>
	public static void FlushImages( bool onlyImages = false )
	{
		foreach( ARUtil_ImageStock ist in arrayGUIImageBlock ) {
			ist.Draw();
			ist.Clear();
		}
		if( !onlyImages ) Font1.Draw();
	}
	
	//--------------------------------------------------------
	
	private static Hashtable hashGUIImageBlock = new Hashtable();
	/// <summary>
	/// Holds the same batches as the Hashtable, in creation order; the list sets the draw order and
	/// the table gives lookup by texture.
	/// </summary>
	private static List<ARUtil_ImageStock>	arrayGUIImageBlock = new List<ARUtil_ImageStock>();
	
	//------------
	private class ARUtil_ImageStock
	{
		public	Texture	tex;
		/// <summary>
		/// Set by any translucent or additive quad and reset only by Clear, so a single such quad
		/// switches the material for the whole batch.
		/// </summary>
		public	bool	isAlphaBlend;
		public	bool	isAdditive;
		/// <summary>
		/// stockCount is the capacity in quads and usingCount the number filled; each array holds
		/// four entries per quad.
		/// </summary>
		public	int		stockCount;
		public	int		usingCount;
		
		public	Color[]				_Color;
		public	Vector3[] 			_Vertex;
		public	Vector2[] 			_Texcoord;

		/* コンストラクタ */
		public ARUtil_ImageStock( Texture _tex )
		{
			tex = _tex;
			isAlphaBlend = false;
			isAdditive = false;
			
			stockCount = 10;
			usingCount = 0;
			
			_Color = new Color[ stockCount * 4 ];
			_Vertex = new Vector3[ stockCount * 4 ];
			_Texcoord = new Vector2[ stockCount * 4 ];
		}
		
		/// <summary>
		/// Grows the capacity by num quads and copies the filled entries from the old arrays.
		/// </summary>
		private void AddStock( int num )
		{
			int osc = stockCount;
			stockCount += num;
			
			Color[]				oldcolor = _Color;
			_Color = new Color[ stockCount * 4 ];
			System.Array.Copy(	oldcolor, _Color, osc*4);
			
			Vector3[]				oldvertex = _Vertex;
			_Vertex = new Vector3[ stockCount * 4 ];
			System.Array.Copy(		oldvertex, _Vertex , osc*4);
			
			Vector2[]				oldtexcoord = _Texcoord;
			_Texcoord = new Vector2[ stockCount * 4 ];
			System.Array.Copy(		oldtexcoord, _Texcoord , osc*4);
		}
		
		private void AddQuad( Vector3 _tc1 , Vector3 _vtx1 , Vector3 _tc2 , Vector3 _vtx2 ,
		 					  Vector3 _tc3 , Vector3 _vtx3 , Vector3 _tc4 , Vector3 _vtx4 , Color _color , bool bAdditive )
		{
			// When full, capacity grows by 20 quads, so the first 10 become 30, then 50.
			if( stockCount <= usingCount ) AddStock( 20 );
			
			if(( _color.a < 1 )||( bAdditive != false )) isAlphaBlend		= true;
			if( bAdditive != false ) isAdditive		= true;
			
			// Quad k fills entries 4k to 4k+3, in the corner order Draw sends to GL.QUADS.
			_Color[usingCount*4] = _color;
			_Color[usingCount*4+1] = _color;
			_Color[usingCount*4+2] = _color;
			_Color[usingCount*4+3] = _color;
			
			_Texcoord[usingCount*4] = _tc1;
			_Texcoord[usingCount*4+1] = _tc2;
			_Texcoord[usingCount*4+2] = _tc3;
			_Texcoord[usingCount*4+3] = _tc4;
			
			_Vertex[usingCount*4] = _vtx1;
			_Vertex[usingCount*4+1] = _vtx2;
			_Vertex[usingCount*4+2] = _vtx3;
			_Vertex[usingCount*4+3] = _vtx4;
			
			usingCount ++;
		
		}
		
		/// <summary>
		/// Unrotated variant used by GUIFont. It maps dst into flipped 0..1 ortho space as
		/// DrawImage does.
		/// </summary>
		public void AddImage(Rect dst, Texture tex,
			Rect src, Color color, bool bAdditive )
		{
			float rw = 1.0f / ARUtil.RenderTargetWidth;
			float rh = 1.0f / ARUtil.RenderTargetHeight;
			
			Vector3	v0	= new Vector3( dst.x*rw 				, 1.0f - dst.y*rh 				, 0);
			Vector3	v1	= new Vector3( (dst.x+dst.width)*rw 	, 1.0f - dst.y*rh 				, 0);
			Vector3	v2	= new Vector3( (dst.x+dst.width)*rw 	, 1.0f - (dst.y+dst.height)*rh 	, 0);
			Vector3	v3	= new Vector3( dst.x*rw 				, 1.0f - (dst.y+dst.height)*rh 	, 0);
		
			AddQuad( new Vector3 (src.x, src.y+src.height, 0) , v0 ,
					new Vector3 (src.x+src.width, src.y+src.height, 0) , v1 ,
					new Vector3 (src.x+src.width, src.y, 0) , v2,
					new Vector3 (src.x, src.y, 0) , v3, color, bAdditive );
		}
		/// <summary>
		/// Rotated variant: corners are turned by RotateVertex before they are stored, so Draw only
		/// replays them.
		/// </summary>
		public void AddImage(Rect dst, Texture tex,
			Rect src, Color color, float rotation,
			float scale , Vector2 rot_offset , bool bAdditive )
		{
			float rw = 1.0f / ARUtil.RenderTargetWidth;
			float rh = 1.0f / ARUtil.RenderTargetHeight;
		
			Vector2 center = new Vector2( 0.5f*(dst.xMin+dst.xMax) , 0.5f*(dst.yMin+dst.yMax) );
			center += rot_offset;
			
			float cos = Mathf.Cos(rotation*Mathf.Deg2Rad);
			float sin = Mathf.Sin(rotation*Mathf.Deg2Rad);
			Vector3	cv	= new Vector3( center.x*rw 				, 1.0f - center.y*rh 			, 0);
			Vector3	v0	= new Vector3( dst.x*rw 				, 1.0f - dst.y*rh 				, 0);
			Vector3	v1	= new Vector3( (dst.x+dst.width)*rw 	, 1.0f - dst.y*rh 				, 0);
			Vector3	v2	= new Vector3( (dst.x+dst.width)*rw 	, 1.0f - (dst.y+dst.height)*rh 	, 0);
			Vector3	v3	= new Vector3( dst.x*rw 				, 1.0f - (dst.y+dst.height)*rh 	, 0);
		
			AddQuad( new Vector3 (src.x, src.y+src.height, 0) , ARUtil.RotateVertex( v0 , cv , cos , sin , scale ) ,
					new Vector3 (src.x+src.width, src.y+src.height, 0) , ARUtil.RotateVertex( v1 , cv , cos , sin , scale ) ,
					new Vector3 (src.x+src.width, src.y, 0) , ARUtil.RotateVertex( v2 , cv , cos , sin , scale ),
					new Vector3 (src.x, src.y, 0) , ARUtil.RotateVertex( v3 , cv , cos , sin , scale ),
					color, bAdditive );
		}
		
		/// <summary>
		/// Replays the stored quads with one material pass. Additive wins first, then alpha
		/// blending when translucency is set or the format has alpha; batches that are not exactly
		/// Texture2D always use the decal material here. tex must be non-null, since GetType is
		/// called on it.
		/// </summary>
		public void Draw()
		{
			GL.PushMatrix();
			GL.LoadOrtho();
			if( DebugMode ) {
				ARUtil.mtlGUIImageAdd.mainTexture = null;
   				ARUtil.mtlGUIImageAdd.SetPass(0);
	 		} else if( tex.GetType() == typeof(Texture2D) ) {
	 			Texture2D ttex = (Texture2D)tex;
	 			if( isAdditive != false ) {
					ARUtil.mtlGUIImageAdd.mainTexture = ttex;
	   				ARUtil.mtlGUIImageAdd.SetPass(0);
				} else if( ( isAlphaBlend != false )|| ttex.format == TextureFormat.Alpha8 ||
						ttex.format == TextureFormat.ARGB4444 ||
						ttex.format == TextureFormat.RGBA32 ||
						ttex.format == TextureFormat.ARGB32 ||
						ttex.format == TextureFormat.PVRTC_RGBA2 ||
						ttex.format == TextureFormat.PVRTC_RGBA4 ) {
					ARUtil.mtlGUIImageA.mainTexture = ttex;
	   				ARUtil.mtlGUIImageA.SetPass(0);
	   			} else {
					ARUtil.mtlGUIImageD.mainTexture = ttex;
	   				ARUtil.mtlGUIImageD.SetPass(0);
	   			}
			} else {
				ARUtil.mtlGUIImageD.mainTexture = tex;
   				ARUtil.mtlGUIImageD.SetPass(0);
			}
		
			GL.Begin(GL.QUADS);
			
			// Only the first usingCount quads are sent; entries left over from earlier use are
			// ignored.
			for( int i=0 ; i<(usingCount*4) ; i++ ) {
				GL.Color( DebugMode?(new Color( 1.0f , 0.1f , 0.1f , 0.1f*_Color[i].a )):_Color[i] );
				GL.TexCoord( _Texcoord[i] );
				GL.Vertex( _Vertex[i] );
			}

			GL.End();
			GL.PopMatrix();
		}
		
		/// <summary>
		/// Resets the count and flags but keeps the arrays, so capacity grown earlier is reused.
		/// </summary>
		public void Clear()
		{
			usingCount = 0;
			isAlphaBlend = false;
			isAdditive = false;
		}
	}

	//---------------------------------------------------------
	public class GUIFont
	{
		/// <summary>
		/// Passed to ARGUIUtil.LoadGUIImages with the file name; Rebuild looks glyphs up here by
		/// one-character string.
		/// </summary>
		private Dictionary<string, ARGUITexture> 	g_FontTexture 		= new Dictionary<string, ARGUITexture>();
		
		/// <summary>
		/// Glyph batches owned by this font and separate from ARUtil's image batches, so
		/// FlushImages' Clear never wipes text.
		/// </summary>
		private Hashtable hashGUIImageBlock = new Hashtable();
		private List<ARUtil_ImageStock>	arrayGUIImageBlock = new List<ARUtil_ImageStock>();
		
		public GUIFont( string _filename )
		{
			ARGUIUtil.GetManager();
			ARUtil.GetManager();
		
			g_FontTexture 		= new Dictionary<string, ARGUITexture>();
			ARGUIUtil.ResetGUITexture();
			ARGUIUtil.LoadGUIImages( g_FontTexture , _filename );
			ARGUIUtil.ResetGUITexture();
		}
		
		private void PushImage( Rect dst, Texture tex, Rect src, Color color )
		{
			ARUtil_ImageStock	imageStock;
			if( !hashGUIImageBlock.ContainsKey( tex ) )
			{
				imageStock = new ARUtil_ImageStock( tex );
				hashGUIImageBlock.Add( tex , imageStock );
				arrayGUIImageBlock.Add( imageStock );
			}
			ARUtil_ImageStock block = (ARUtil_ImageStock)hashGUIImageBlock[ tex ];
			block.AddImage( dst , tex , src , color , false );
		}
		
		/// <summary>
		/// Next collects the phrases added since the last Draw; Prev holds the phrases the current
		/// batches were built from.
		/// </summary>
		private List<TextPhrase>	TextPhraseArray_Prev	= new List<TextPhrase>();
		private List<TextPhrase>	TextPhraseArray_Next	= new List<TextPhrase>();
		private	class TextPhrase
		{
			public	Rect	rc;			//	テキスト同士を見分けるためのキー
			public	string	text;
			public	Color	color;
			public	float	scale;
			public	bool	center;		//	中央描画・左詰め描画
		}
		/// <summary>
		/// Queues a phrase for the next Draw. Draw starts a new empty list, so text must be added
		/// again before every Draw.
		/// </summary>
		public void AddText( Rect _rc , string _text , Color _color , float _scale , bool _center )
		{
			TextPhrase	ph = new TextPhrase();
			ph.rc		= _rc;
			ph.text		= _text;
			ph.color	= _color;
			ph.scale	= _scale;
			ph.center	= _center;
			TextPhraseArray_Next.Add( ph );
		}
		/// <summary>
		/// Line widths from Rebuild's measuring pass. The list is reused across phrases and only
		/// ever grows.
		/// </summary>
		private	List<float>	m_LineWidth		= new List<float>(5);
		/// <summary>
		/// Lays out each phrase in two passes. The first measures every line's width with the
		/// wrapping rules; the second places glyph quads, shifting each line by half its free width
		/// when centered. Glyph "a" must exist, because its height is the line height for all
		/// lines.
		/// </summary>
		private void Rebuild( List<TextPhrase> _Next )
		{
			foreach( ARUtil_ImageStock ist in arrayGUIImageBlock ) {
				ist.Clear();
			}
			
			float gsh = ARUtil.sh;
			float gsw = ARUtil.sw;
			float marginw = ARUtil.marginw;

			ARGUITexture	guiTex = g_FontTexture["a"];
			foreach( TextPhrase ph in _Next )
			{
				Rect	rc = ph.rc;
				string	target = ph.text;
				Color	color = ph.color;
				float	scale = ph.scale;
				
				bool bCRreached = false;
				ARGUITexture glyph = guiTex;
				float ax = 0;
				float ay = rc.y*gsh;
				int count = 0;
				float maxLineWidth = 0;
				int lineCount = 0;
				float lh = glyph.height;
				for( int i=0 ; i<target.Length ; i++ ) {
					// A line ends after a newline, or once the pen reaches the box width, but only
					// after at least one glyph of this phrase has been placed.
					if(( bCRreached != false )||(( ax >= rc.width*gsw ) && ( count > 0 ))) {
						// A wrapped line records the full box width rather than the pen position,
						// so centering gives it no offset.
						float width = bCRreached?(ax):(rc.width*gsw);
						maxLineWidth = Mathf.Max( maxLineWidth , width );
						if( lineCount >= m_LineWidth.Count )
							m_LineWidth.Add( width );
						else
							m_LineWidth[lineCount] = width;
						lineCount ++;
							
						ax = 0;
						ay += lh * gsh * scale;
						bCRreached = false;
					}
					
					string letter = target.Substring(i , 1);
					if( letter[0] == ' ' ) {
						// Spaces advance 5*scale without gsw, so their width does not follow the
						// screen scale.
						ax += (5.0f)*scale;
					} else if( letter[0] == '\n' ) {
						bCRreached = true;
					} else {
						// Characters with no glyph are skipped and take no width.
						if( !g_FontTexture.ContainsKey(letter) ) continue;
						
						glyph = g_FontTexture[letter];
						
						ax += glyph.width*gsw*scale;
						count ++;
					}
				}
				// The last line is recorded after the loop, because no break follows it.
				maxLineWidth = Mathf.Max( maxLineWidth , ax );
				if( lineCount >= m_LineWidth.Count )
					m_LineWidth.Add( ax );
				else
					m_LineWidth[lineCount] = ax;
				lineCount ++;
				
				count = 0;
				lineCount = 0;
				ax = marginw + rc.x*gsw + 0.5f*(ph.center?(rc.width*gsw - m_LineWidth[lineCount]):0);
				ay = rc.y*gsh;
				
				for( int i=0 ; i<target.Length ; i++ ) {
					// && binds tighter than ||, so this is the measuring pass's break test,
					// checked against the box's right edge plus marginw.
					if(( bCRreached != false )||( ax >= ( marginw + rc.xMax*gsw )) && ( count > 0 )) {
						lineCount ++;
						// Later lines are centered from m_LineWidth; a line index past the end of
						// the list gets no offset.
						ax = marginw + rc.x*gsw + (!ph.center||m_LineWidth.Count<=lineCount?0:0.5f*(rc.width*gsw - m_LineWidth[lineCount]));
						ay += lh * gsh * scale;
						bCRreached = false;
					}
					
					string letter = target.Substring(i , 1);
					glyph = guiTex;
					if( letter == " " ) {
						ax += (5.0f)*scale;
					} else if( letter[0] == '\n' ) {
						bCRreached = true;
					} else {
						if( !g_FontTexture.ContainsKey(letter) ) continue;
						
						glyph = g_FontTexture[letter];
						// Each glyph's quad uses its region of the glyph image, scaled by the
						// screen factors and the phrase scale.
						PushImage( new Rect( ax , ay , glyph.width*gsw*scale , glyph.height*gsh*scale) ,
							glyph.image , glyph.region , color );

						ax += glyph.width*gsw*scale;
						count ++;
					}
				}
			}
		}
		
		/// <summary>
		/// True when x, y, width or height moved by a full pixel or more; smaller changes count as
		/// equal.
		/// </summary>
		private bool DiffRect( Rect _prev , Rect _next )
		{
			return( Mathf.Abs( _next.width - _prev.width ) >= 1.0f )||
					( Mathf.Abs( _next.height - _prev.height ) >= 1.0f )||
					( Mathf.Abs( _next.x - _prev.x ) >= 1.0f )||
					( Mathf.Abs( _next.y - _prev.y ) >= 1.0f );
		}
		
		/// <summary>
		/// Rebuilds the batches only when the phrase list changed since the previous Draw: a
		/// different count, or any phrase differing in rect (per DiffRect), text, color, scale or
		/// alignment.
		/// </summary>
		public void Draw()
		{
			bool bRebuild = false;
			
			// 差分比較
			if( TextPhraseArray_Next.Count != TextPhraseArray_Prev.Count ) {
				bRebuild = true;
			} else {
				for( int i=0 ; i<TextPhraseArray_Next.Count ; i++ ) {
					TextPhrase	_Prev = TextPhraseArray_Prev[i];
					TextPhrase	_Next = TextPhraseArray_Next[i];
					// 座標や長さの変化にくい誤差は無視
					if( DiffRect( _Prev.rc , _Next.rc ) ||
						( _Next.text != _Prev.text ) ||
						( _Next.color != _Prev.color ) ||
						( _Next.scale != _Prev.scale ) ||
						( _Next.center != _Prev.center )
						) {
						bRebuild = true;
						break;
					}
					// ちょっとした違いは無視してしまう
					_Next.rc = _Prev.rc;
				}
			}
			if( bRebuild ) {
				// バッファ構築
				Rebuild( TextPhraseArray_Next );
			}
			// Next becomes the baseline. Unchanged phrases carried the previous rect, so slow
			// drift is measured against the rect the batches were built from; a phrase moving 0.4
			// pixel per frame triggers a rebuild on the third frame.
			TextPhraseArray_Prev = TextPhraseArray_Next;
			TextPhraseArray_Next	= new List<TextPhrase>();
			
			// Batches are drawn but not cleared, so the same glyphs repeat on each call until the
			// next rebuild.
			foreach( ARUtil_ImageStock ist in arrayGUIImageBlock ) {
				ist.Draw();
			}
		}
	}	// class	GUIFont
}
