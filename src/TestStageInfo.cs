/*
 * Holds a stage's walkability grid and rebuilds it from scene geometry. Grid is a flat row-major
 * array indexed z*GridSizeX + x, with one world unit per cell, and the brush, query and snap
 * methods all use that layout. Reset resizes Grid, then, unless manual setting is on, raycasts
 * each cell centre against the bottom background and the prop meshes found through child
 * TestPropertyCarriers. It then widens blocked and pathway areas by one neighbour pass and finally
 * disables or destroys the colliders it needed.
 */
using UnityEngine;

public class TestStageInfo : MonoBehaviour
{
	// 2015-09-10 group1 - map loading
	public	bool		m_EditMode = false;	// edit mode
	
	// 2015-09-10 group1 - grid id map size
	public	bool		m_ManualGridSetting = false;
	public	int			m_ManualGridSettingWidth;
    public  int         GridSizeX;
    public  int         GridSizeZ;
	public	const	float	grid_snap_X_value = 1;
	public	const	float	grid_snap_Z_value = 1;
	public	const	int		StageGridSizeMinX = 10;
	public	const	int		StageGridSizeMaxX = 1000;
	public	const	int		StageGridSizeMinZ = 10;
	public	const	int		StageGridSizeMaxZ = 1000;

	// 2015-09-10 group1 - background, ground - client simulation
	public	bool		m_ShadowDirectional = false;
	
	public	float		m_ShadowMaxMod = 0.75f;
	public	int			m_ShadowIteration = 1;

	[HideInInspector] public GridPathFinding.GridInfo[] Grid = new GridPathFinding.GridInfo[ 40 * 40 ];
	
	[HideInInspector] public GatePathFinding.ExportingGate ExportedGateInfo;
	
	public	ARPGRenderSetting m_RenderSetting = new ARPGRenderSetting();
	
	// 2015-09-17 group1 terrain setting
	public	int			TerrainSizeX;
	public	int			TerrainSizeZ;
	public	int			TerrainEdgeHeight;
	public	int			TerrainTextureWidth;
	
	// 2016-10-25 group1 decorational ground
	public	GameObject		m_DecoGround = null;
	
	/// <summary>
	/// y is the row, which is world z. Callers must keep 0 &lt;= x &lt; GridSizeX and 0 &lt;= y
	/// &lt; GridSizeZ.
	/// </summary>
	public	GridPathFinding.GridInfo	GetGrid(int x, int y)
	{
		return Grid[ y*GridSizeX + x ];
	}
	
	/// <summary>
	/// The int cast truncates toward zero and y is kept, so (2.7, 5, -1.3) becomes (2, 5, -1).
	/// </summary>
	public	static Vector3	GetSnapPosition(Vector3 pos)
	{
		Vector3 snap = new Vector3( pos.x, pos.y, pos.z );
		snap.x = (int)(pos.x/grid_snap_X_value)*grid_snap_X_value;
		snap.z = (int)(pos.z/grid_snap_Z_value)*grid_snap_Z_value;
		return snap;
	}

	public	void	ClearAllPlace(bool set)
	{
		for(int z=0;z<GridSizeZ;++z)
			for(int x=0;x<GridSizeX;++x)
				Grid[z*GridSizeX+x].m_Movable = set;
	}
			
	public	void	SetOpenPlace( Vector3 pos, bool set, int brush_width )
	{

		Vector2 center_target = new Vector2( 0, 0 );
		// Offsets run from -brush_width to brush_width+1, and only those within brush_width*0.5 of
		// the centre are kept. brush_width 2 paints the centre cell and its four side neighbours;
		// brush_width 0 paints only the cell under pos.
		for(int dy=0; dy <= brush_width*2+1; ++dy)
		for(int dx=0; dx <= brush_width*2+1; ++dx)
		{
			center_target.x = dx - brush_width;
			center_target.y = dy - brush_width;
			if( center_target.magnitude > brush_width*0.5f ) continue;
			
			int x = (int)(pos.x + dx -brush_width);
			int z = (int)(pos.z + dy -brush_width);
			if(x >=GridSizeX || z>=GridSizeZ)
				continue;
			if(x<0 || z<0)
				continue;
			Grid[ z*GridSizeX+x ].m_Movable = set;
		}
	}
	
	public	int	GetGridIndexX(float x)
	{
		return (int)x;
	}
	
	public	int	GetGridIndexY(float y)
	{
		return (int)y;
	}
	
	public	bool	IsOpenPlace( Vector3 pos )
	{
		int x = (int)(pos.x);
		int z = (int)(pos.z);
		if(x >=GridSizeX || z>=GridSizeZ)
			return false;
		if(x<0 || z<0)
			return false;
		return Grid[ z*GridSizeX+x ].m_Movable;
	}
	
	public	float	GetNearestClosedPlace( Vector3 pos, int itcount=5 )
	{
		int x = (int)(pos.x);
		int z = (int)(pos.z);
		// A position off the grid returns 0.
		if(x >=GridSizeX || z>=GridSizeZ)
			return 0;
		if(x<0 || z<0)
			return 0;
		
		Vector3	checkpos = Vector3.zero;
		// The start value is the corner distance of the search square, about 7.07 for itcount 5.
		// It is returned unchanged when no closed cell is found.
		float	nearestdistance = Mathf.Sqrt(itcount*itcount + itcount*itcount);
		for(int dz=-itcount; dz<=itcount; ++dz)
			for(int dx=-itcount; dx<=itcount; ++dx)
			{
			checkpos.x = x + dx + 0.5f;
			checkpos.z = z + dz + 0.5f;
			// The distance is measured to the cell centre, and checkpos.y stays 0, so pos.y adds
			// to it. Cells past the grid edge count as closed. For example, pos (10.5, 0, 10.5)
			// with cell (12, 10) closed gives 2.
			if(IsOpenPlace(checkpos)) continue;
			float dist = (checkpos - pos).magnitude;
			if(dist<nearestdistance) nearestdistance = dist;
			}
		
		return nearestdistance;
	}
	
	public	void	Reset()
	{
		GridPathFinding.GridInfo[] origin = Grid; // back up
		// Old cells are copied by flat index, not by (x, z), so a width change moves them to other
		// coordinates. Indices beyond the old array get fresh cells.
		Grid = new GridPathFinding.GridInfo[GridSizeX * GridSizeZ];
		for(int i=0; i<(GridSizeX * GridSizeZ); ++i)
		{
			if(origin.Length > i)
				Grid[i] = origin[i];
			else
				Grid[i] = new GridPathFinding.GridInfo();
		}

		// set not movable. cause of background
		TestPropertyCarrier[] propertyCarriers = gameObject.GetComponentsInChildren<TestPropertyCarrier>();
		TestPropertyCarrier background = null;
		// The raycasts below use each mesh's own MeshCollider, so one is added and enabled on the
		// bottom background and on every prop that has a MeshFilter. The bottom background must
		// have a MeshRenderer in its children, and if several exist, the last one found is used.
		foreach(TestPropertyCarrier pc in propertyCarriers)
		{
			if(pc.m_Subject == TestPropertyCarrier.SUBJECT.BACKGROUNDBOTTOM)
			{
				background = pc;
				MeshRenderer mesh = pc.gameObject.GetComponentInChildren<MeshRenderer>();
				MeshCollider mc = mesh.gameObject.GetComponent<MeshCollider>();
				if(mc == null) mc = mesh.gameObject.AddComponent<MeshCollider>();
				mc.enabled = true; // 얘 초기에 불러올땐 아예 없다..!
			}
			if(pc.m_Subject == TestPropertyCarrier.SUBJECT.PROP)
			{
				MeshFilter mf = pc.gameObject.GetComponentInChildren<MeshFilter>();
				if(mf == null) 
					continue;
				MeshCollider mc = mf.gameObject.GetComponent<MeshCollider>();
				if(mc == null) mc = mf.gameObject.AddComponent<MeshCollider>();
				mc.enabled = true;
			}
		}
		
		if(!m_ManualGridSetting)
		{
			for(int z=0; z < GridSizeZ; ++z) for(int x=0; x < GridSizeX; ++x)
			{
				// Each cell restarts from a fresh GridInfo and keeps only m_OnPathway.
				Grid[z * GridSizeX + x] = new GridPathFinding.GridInfo { m_OnPathway = Grid[z * GridSizeX + x].m_OnPathway };
				// One ray goes up from just below the ground and one goes down from high above,
				// each up to 1000 long, so a surface is found whichever way it faces.
				Ray rayGround = new Ray(new Vector3(x + 0.5f, -0.1f, z + 0.5f), Vector3.up);
				Ray rayUpward = new Ray(new Vector3(x + 0.5f, 999.9f, z + 0.5f), Vector3.down);
				Grid[z * GridSizeX + x].m_BlankGrid = false;
				if(background != null)
				{
					MeshRenderer mesh = background.gameObject.GetComponentInChildren<MeshRenderer>();
					MeshCollider mc = mesh.gameObject.GetComponent<MeshCollider>();
					// With a bottom background, a cell that neither ray finds on its mesh is blank
					// and therefore not movable. With no bottom background, every cell starts
					// movable.
					Grid[z * GridSizeX + x].m_BlankGrid = true;
					RaycastHit hitinfo;
					if(	mc.Raycast( rayGround, out hitinfo, 1000f ) ||
						mc.Raycast( rayUpward, out hitinfo, 1000f ) )
						Grid[z * GridSizeX + x].m_BlankGrid = false;
				}
				Grid[z * GridSizeX + x].m_Movable = (Grid[z * GridSizeX + x].m_BlankGrid == true) ? false : true;
				//sidewalk & blankgrid checker
				foreach( TestPropertyCarrier pc2 in propertyCarriers )
				{
					if( pc2.m_Subject == TestPropertyCarrier.SUBJECT.PROP )
					{
						// Once the cell is blocked, no further prop is checked.
						if(! Grid[z * GridSizeX + x].m_Movable)
							break;
						// A prop whose nocollision property is true is ignored. The stored value
						// must be a bool, or the cast throws.
						if( pc2.Contains("nocollision") )
							if( (bool)pc2.Get("nocollision") == true )
								continue;
						MeshFilter mf = pc2.gameObject.GetComponentInChildren<MeshFilter>();
						if(mf == null)
							continue;
						MeshCollider m = mf.gameObject.GetComponent<MeshCollider>();
						RaycastHit hitinfo;
						if(	   m.Raycast( rayGround, out hitinfo, 1000f )
							|| m.Raycast( rayUpward, out hitinfo, 1000f ) )
							Grid[z * GridSizeX + x].m_Movable = false;
					}
				}
			}
			// Grid is copied so the widening pass reads from backup and writes to Grid. Changes
			// made in that pass therefore do not feed into their neighbours.
			GridPathFinding.GridInfo[] backup = Grid;
			Grid = new GridPathFinding.GridInfo[GridSizeX * GridSizeZ];
			for(int z=0; z < GridSizeZ; ++z) for(int x=0; x < GridSizeX; ++x)
			{
				Grid[z * GridSizeX + x] = new GridPathFinding.GridInfo();
				Grid[z * GridSizeX + x].m_BlankGrid = backup[z * GridSizeX + x].m_BlankGrid;
				Grid[z * GridSizeX + x].m_Movable = backup[z * GridSizeX + x].m_Movable;
				Grid[z * GridSizeX + x].m_OnPathway = backup[z * GridSizeX + x].m_OnPathway;
			}

			// shrink trees
			for(int z=1; z < GridSizeZ-1; ++z) for(int x=1; x < GridSizeX-1; ++x)
			{
				// Border rows and columns are skipped. A cell with at least two of its four side
				// neighbours blocked becomes blocked, and one with at least two pathway neighbours
				// joins the pathway. For example, a free cell with blocked cells to its north and
				// east is closed.
				int blocksme = 0;
				if(! backup[(z-1) * GridSizeX + x].m_Movable )
					++blocksme;
				if(! backup[(z+1) * GridSizeX + x].m_Movable )
					++blocksme;
				if(! backup[z * GridSizeX + (x-1)].m_Movable )
					++blocksme;
				if(! backup[z * GridSizeX + (x+1)].m_Movable )
					++blocksme;
				// 주면 반값 방지
				if( blocksme >= 2 )
					Grid[z * GridSizeX + x].m_Movable = false;
				
				blocksme = 0;
				if( backup[(z-1) * GridSizeX + x].m_OnPathway )
					++blocksme;
				if( backup[(z+1) * GridSizeX + x].m_OnPathway )
					++blocksme;
				if( backup[z * GridSizeX + (x-1)].m_OnPathway )
					++blocksme;
				if( backup[z * GridSizeX + (x+1)].m_OnPathway )
					++blocksme;
				// 주면 반값 방지
				if( blocksme >= 2 )
					Grid[z * GridSizeX + x].m_OnPathway = true;
			}
		}
		
		// 2015-10-30 group1 background will no longer be store data. sign off it's movable point
		foreach(TestPropertyCarrier pc in propertyCarriers)
		{
			if(pc.m_Subject == TestPropertyCarrier.SUBJECT.BACKGROUNDBOTTOM)
			{
				background = pc;
				MeshRenderer mesh = pc.gameObject.GetComponentInChildren<MeshRenderer>();
				MeshCollider mc = mesh.gameObject.GetComponent<MeshCollider>();
				if(mc != null)
				{
					// In edit mode the collider is only disabled, because Destroy is not allowed
					// outside play; at play time it is removed.
					if(!Application.isPlaying)
						mc.enabled = false;
					else
						Destroy(mc);
				}
			}
			if(pc.m_Subject == TestPropertyCarrier.SUBJECT.PROP)
			{
				MeshFilter mf = pc.gameObject.GetComponentInChildren<MeshFilter>();
				if(mf != null)
				{
					MeshCollider mc = mf.gameObject.GetComponent<MeshCollider>();
					if(mc != null)
					{
						if(!Application.isPlaying)
							mc.enabled = false;
						else
							Destroy(mc);
					}
				}
			}
		}
	}
	
	// Use this for initialization
	void	Start ()
	{
		// Rebuilds the grid from the scene as soon as the stage starts.
		Reset();
	}
}
