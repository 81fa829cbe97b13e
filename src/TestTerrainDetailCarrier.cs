/*
 * Builds and shows a stage's ground: a plane mesh with raised edges, sized from the parent
 * TestStageInfo terrain values. It is textured by a detail image kept as encoded bytes. LoadGround
 * creates the mesh, texture and material that this component owns, attaches them to its MeshFilter
 * and MeshRenderer, and centres the object over the grid. ClearGround destroys those objects;
 * Awake loads and OnDestroy clears.
 */
using UnityEngine;
using System.Linq;

public class TestTerrainDetailCarrier : MonoBehaviour
{
	/// <summary>
	/// These are encoded image bytes decoded by Texture2D.LoadImage. They are serialized, unlike
	/// the texture built from them.
	/// </summary>
	[HideInInspector][SerializeField] public byte[] m_TextureDetailJPG = new byte[0];
	
	private Mesh m_Mesh;
	private Material m_Material;
	private Texture2D m_TextureDetail;
	public int TextureDetailWidth { get; private set; }
	public int TextureDetailHeight { get; private set; }

	public static	Mesh CreateNewPlaneMeshAsset(string name, int _terrainSizeX, int _terrainSizeZ, float edge_height)
	{
		Mesh mesh = new Mesh();
		mesh.name = name;
	
		// There is one vertex every 4 units: a 40 by 40 terrain gives 10 by 10 quads and 11 by 11
		// vertices, spanning -20 to 20 around the origin.
		int meshsize_x = _terrainSizeX / 4;
		int meshsize_z = _terrainSizeZ / 4;
		int meshgrid_x = meshsize_x + 1;
		int meshgrid_z = meshsize_z + 1;
		
		Vector3[] meshvertices = new Vector3[ meshgrid_x * meshgrid_z ];
		Vector3[] meshnormals = new Vector3[ meshgrid_x * meshgrid_z ];
		Vector2[] meshuv = new Vector2[ meshgrid_x * meshgrid_z ];
		float meshsizemax = Mathf.Max( meshsize_x, meshsize_z );
		Color[] meshcolor = new Color[ meshgrid_x * meshgrid_z ];
		Vector2 pos = new Vector2(0,0);
		Vector2 gap = new Vector2(0,0);
		for(int y = 0; y < meshgrid_z; y++)
		{
			for(int x = 0; x < meshgrid_x; x++)
			{
				pos.x = 4* ( x - meshsize_x * 0.5f );
				pos.y = 4* ( y - meshsize_z * 0.5f );
				// Each axis distance is scaled to 0 at the centre and 1 at the edge, then raised
				// to the power 1.5.
				gap.x = Mathf.Pow( Mathf.Abs(pos.x) / ( meshsize_x * 0.5f ) / 4, 1.5f );
				gap.y = Mathf.Pow( Mathf.Abs(pos.y) / ( meshsize_z * 0.5f ) / 4, 1.5f );
				// Lifting starts where the combined value passes 0.9 and reaches full edge_height
				// at 1. Mid-edge (1, 0) gives mod 1, and the centre gives -9, which becomes 0. For
				// a negative edge_height mod is not capped, so corners (about 1.41) sink by about
				// 5.1 times edge_height.
				float mod = ( gap.magnitude - 0.9f ) * 10f;
				mod = edge_height >= 0 ? Mathf.Clamp01( mod ) : Mathf.Max( 0, mod );
				meshvertices[ x + y*meshgrid_x ] = new Vector3( pos.x, edge_height*( mod ), pos.y );
				meshnormals[ x + y*meshgrid_x ] = Vector3.up;
				// Both UV axes divide by the longer side, so texels stay square; a 40 by 80
				// terrain uses u only from 0 to 0.5.
				meshuv[ x + y*meshgrid_x ] = new Vector2( (x)/meshsizemax, 1-(y)/meshsizemax );
				meshcolor[ x + y*meshgrid_x ] = Color.white;
			}
		}
		mesh.vertices = meshvertices;
		mesh.normals = meshnormals;
		mesh.uv = meshuv;
		mesh.colors = meshcolor;
		mesh.subMeshCount = 1;
		
		// 2015-10-17 group1 calculate indices
		int[] indices_tris = new int[ meshsize_x*meshsize_z*6 ];
		for(int y = 0; y < meshgrid_z-1; y++)
		{
			for(int x = 0; x < meshgrid_x-1; x++)
			{
				// Each quad takes six indices starting at slot (x + y*meshsize_x)*6, and its
				// diagonal alternates in a checkerboard pattern.
				if( (y+x)%2 == 0 )
				{
					indices_tris[ ( (x + y*meshsize_x) * 6 ) + 0 ] = y * meshgrid_x + (x+1);
					indices_tris[ ( (x + y*meshsize_x) * 6 ) + 1 ] = (y) * meshgrid_x + (x);
					indices_tris[ ( (x + y*meshsize_x) * 6 ) + 2 ] = (y+1) * meshgrid_x + (x);
					indices_tris[ ( (x + y*meshsize_x) * 6 ) + 3 ] = y * meshgrid_x + (x+1);
					indices_tris[ ( (x + y*meshsize_x) * 6 ) + 4 ] = (y+1) * meshgrid_x + (x);
					indices_tris[ ( (x + y*meshsize_x) * 6 ) + 5 ] = (y+1) * meshgrid_x + (x+1);
				}
				else
				{
					indices_tris[ ( (x + y*meshsize_x) * 6 ) + 0 ] = y * meshgrid_x + (x);
					indices_tris[ ( (x + y*meshsize_x) * 6 ) + 1 ] = (y+1) * meshgrid_x + (x);
					indices_tris[ ( (x + y*meshsize_x) * 6 ) + 2 ] = (y+1) * meshgrid_x + (x+1);
					indices_tris[ ( (x + y*meshsize_x) * 6 ) + 3 ] = y * meshgrid_x + (x);
					indices_tris[ ( (x + y*meshsize_x) * 6 ) + 4 ] = (y+1) * meshgrid_x + (x+1);
					indices_tris[ ( (x + y*meshsize_x) * 6 ) + 5 ] = y * meshgrid_x + (x+1);
				}
			}
		}
		mesh.SetIndices(indices_tris, MeshTopology.Triangles, 0);
		// Recomputing replaces the flat up normals set above with normals that follow the raised
		// edges.
		mesh.RecalculateNormals();
		return mesh;
	}
	
	public	void	LoadGround(bool AsCooked=true)
	{
		// During play only the cooked load runs, and without a TestStageInfo parent nothing is
		// built.
		if(Application.isPlaying && !AsCooked) return;
		
		TestStageInfo info = gameObject.GetComponentInParent<TestStageInfo>();
		if(info == null)
			return;
		
		if(m_Mesh != null)
		{
			// Destroy is used in play and DestroyImmediate in edit mode, where Destroy is not
			// allowed; ClearGround follows the same pattern.
			if(Application.isPlaying)
				Destroy(m_Mesh);
			else
				DestroyImmediate(m_Mesh);
		}
		m_Mesh = CreateNewPlaneMeshAsset(gameObject.name, info.TerrainSizeX, info.TerrainSizeZ, info.TerrainEdgeHeight);
		
		if(AsCooked)
		{
			if(m_TextureDetail != null)
			{
				if(Application.isPlaying)
					Destroy(m_TextureDetail);
				else
					DestroyImmediate(m_TextureDetail);
			}
			// The size given here is only a starting value: LoadImage resizes the texture to the
			// decoded image, and those dimensions are then recorded.
			m_TextureDetail = new Texture2D( info.TerrainTextureWidth, info.TerrainTextureWidth, TextureFormat.RGB24, false );
			if(m_TextureDetailJPG != null)
			{
				m_TextureDetail.LoadImage( m_TextureDetailJPG );
				TextureDetailWidth = m_TextureDetail.width;
				TextureDetailHeight = m_TextureDetail.height;
			}
		}
		else
		{
		}
		
		//Material
		if(m_Material == null)
		{
			m_Material = new Material( Shader.Find ("Custom01/Image/TextureDecal") );
		}
		// The material is created once and reused by later loads; only its color and texture are
		// refreshed each time.
		m_Material.color = Color.white;
		m_Material.mainTexture = m_TextureDetail;
		
		
		MeshFilter mf = gameObject.GetComponent<MeshFilter>();
		if(mf == null)
			mf = gameObject.AddComponent<MeshFilter>();
		mf.sharedMesh = m_Mesh;
		
		MeshRenderer mr = gameObject.GetComponent<MeshRenderer>();
		if(mr == null)
			mr = gameObject.AddComponent<MeshRenderer>();
		mr.sharedMaterial = m_Material;
		
		MeshCollider mc = gameObject.GetComponent<MeshCollider>();
		// An existing collider is pointed at the new mesh, but none is added here.
		if(mc != null)
			mc.sharedMesh = m_Mesh;
		

		Vector3 vec_backup = transform.position;
		// The mesh is centred on the origin, so placing it at half the grid size lines it up with
		// cells starting at 0; GridSizeX 40 puts it at x 20. The height is kept.
		transform.position = new Vector3(
			info.GridSizeX * 0.5f,
			vec_backup.y,
			info.GridSizeZ * 0.5f
		);
	}
	
	public	void	ClearGround()
	{
		if(m_Mesh != null)
		{
			if(Application.isPlaying)
				Destroy(m_Mesh);
			else
				DestroyImmediate(m_Mesh);
		}
		if(m_TextureDetail != null)
		{
			if(Application.isPlaying)
				Destroy(m_TextureDetail);
			else
				DestroyImmediate(m_TextureDetail);
		}
		if(m_Material != null)
		{
			if(Application.isPlaying)
				Destroy(m_Material);
			else
				DestroyImmediate(m_Material);
		}
	}
	
	// Use this for initialization
	void	Awake ()
	{
		LoadGround();
	}
	
	void	OnDestroy()
	{
		ClearGround();
	}
}
