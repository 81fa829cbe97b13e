/*
 * Keeps a vertex color array for each child object and swaps those objects between their original
 * mesh and materials and runtime copies that carry the colors. AddColorBuffer records an object's
 * colors along with its current shared mesh and materials. ApplyVertexColor, run in Start, builds
 * the copies through MeshItem.CreateBuffer and assigns them to the matching MeshFilter,
 * MeshRenderer and MeshCollider. RevertVertexColor, run in OnDestroy and by Clear, destroys the
 * copies and puts the originals back.
 */
using UnityEngine;
using System.Collections.Generic;

public class TestMeshDetailCarrier : MonoBehaviour {

	[System.Serializable]
	private class MeshItem {
		public GameObject ObjectLink;
		public Color[] VertexColorBuffer;
		public Mesh OriginalMesh = null;
		public Material[] OriginalMaterial = null;
		
		//아래 두 데이터는 런타임에만 사용되며 , 클론형태로 저장된다.
		[System.NonSerialized]
		public  Mesh VertexColorMesh = null;
		[System.NonSerialized]
		public Material[] VertexColorMaterial = null;
		
		/// <summary>
		/// Does nothing without an original mesh. It clears first, so calling it again replaces
		/// earlier copies instead of leaving them behind. Each material copy with one of the four
		/// VertexLit shaders is switched to the matching VertexColor shader; other shaders are
		/// kept. Null material slots stay null.
		/// </summary>
		public void CreateBuffer() {
			if(null == OriginalMesh) {
				return;
			}
			
			Clear();
			VertexColorMesh = CreateVertexColoredMesh(OriginalMesh , VertexColorBuffer);
			VertexColorMesh.name = "volatile_" + OriginalMesh.name;
			
			// With no original materials, VertexColorMaterial stays null, and ApplyVertexColor
			// then leaves the renderer's materials unchanged.
			if(null == OriginalMaterial) {
				return;
			}
			VertexColorMaterial = new Material[OriginalMaterial.Length];
			for(int i = 0; i < OriginalMaterial.Length; ++i) {
				if(null == OriginalMaterial[i]) {
					continue;
				}
				Material mat = new Material(OriginalMaterial[i]);
				mat.name = "volatile_" + OriginalMaterial[i].name;
				
				if(mat.shader.name == "Custom01/VertexLitDecal") {
					mat.shader = Shader.Find("Custom01/VertexColorDecal");
				}
				else if(mat.shader.name == "Custom01/VertexLitDecal2Sided") {
					mat.shader = Shader.Find("Custom01/VertexColorDecal2Sided");
				}
				else if(mat.shader.name == "Custom01/VertexLitAB") {
					mat.shader = Shader.Find("Custom01/VertexColorAB");
				}
				else if(mat.shader.name == "Custom01/VertexLitCutout") {
					mat.shader = Shader.Find("Custom01/VertexColorCutoff");
				}
				
				VertexColorMaterial[i] = mat;
			}
		}
		
		/// <summary>
		/// DestroyImmediate removes the copies at once instead of at the end of the frame.
		/// </summary>
		public void Clear() {
			if(null != VertexColorMesh) {
				DestroyImmediate(VertexColorMesh);
			}
			VertexColorMesh = null;
			
			if(null != VertexColorMaterial) {
				for(int i = 0; i < VertexColorMaterial.Length; ++i) {
					DestroyImmediate(VertexColorMaterial[i]);
				}
			}
			
			VertexColorMaterial = null;
		}
	};
	
	[SerializeField]
	private List<MeshItem> m_ListMesh = new List<MeshItem>();
	public bool UsingVertexColor {get; private set;}

	/// <summary>
	/// Joins the names from current up to, but not including, root with "/". For R &gt; A &gt; B, B
	/// gives "A/B". If root is not an ancestor, the path runs to the scene's top level.
	/// </summary>
	private static string GetObjectPath(GameObject root , GameObject current) {
		string path = current.name;
		for(Transform ier = current.transform.parent ; null != ier && ier.gameObject != root ; ier = ier.parent ) {
			path = ier.name + "/" + path;
		}

		return path;
	}
	
	//If the original mesh is not readable , this method not works.
	private static Mesh CreateVertexColoredMesh(Mesh original , Color [] vtxColorList) {
		// Copies every attribute array into new arrays so that the new mesh shares no buffers with
		// the original.
		Mesh newMesh = new Mesh();
		newMesh.name = original.name;
		
		Vector3[] vertices = new Vector3[original.vertices.Length];
		System.Array.Copy(original.vertices , vertices , original.vertices.Length);
		newMesh.vertices = vertices;
		
		Vector3[] normals = new Vector3[original.normals.Length];
		System.Array.Copy(original.normals , normals , original.normals.Length);
		newMesh.normals = normals;
		
		Vector4[] tangents = new Vector4[original.tangents.Length];
		System.Array.Copy(original.tangents , tangents , original.tangents.Length);
		newMesh.tangents = tangents;
		
		Vector2[] uv0 = new Vector2[original.uv.Length];
		System.Array.Copy(original.uv , uv0 , original.uv.Length);
		newMesh.uv = uv0;
		
		Vector2[] uv1 = new Vector2[original.uv2.Length];
		System.Array.Copy(original.uv2 , uv1 , original.uv2.Length);
		newMesh.uv2 = uv1;
		
		Vector2[] uv2_1 = new Vector2[original.uv2.Length];
		System.Array.Copy(original.uv2 , uv2_1 , original.uv2.Length);
		newMesh.uv2 = uv2_1;
		
		
		// Colors are applied only when there is one per vertex; for example, 24 vertices need 24
		// colors, or the copy has no vertex colors.
		if(original.vertexCount == vtxColorList.Length) {
			newMesh.colors = vtxColorList;
		}
		
		newMesh.subMeshCount = original.subMeshCount;
		for(int i = 0; i < original.subMeshCount; ++i) {
			int[] array = original.GetTriangles(i);
			int[] cloned = new int[array.Length];
			System.Array.Copy(array , cloned , array.Length);
			
			newMesh.SetTriangles(cloned , i);
		}
		
		// Normals are computed only when the original had none.
		if(0 == normals.Length) {
			newMesh.RecalculateNormals();
		}
		return newMesh;
	}
	
	/// <summary>
	/// Linear search that returns the first entry linked to the object, or null.
	/// </summary>
	private MeshItem GetMeshItem(GameObject obj_link) {
		for(int i = 0; i < m_ListMesh.Count; ++i) {
			if(m_ListMesh[i].ObjectLink != obj_link) {
				continue;
			}
			return m_ListMesh[i];
		}
		
		return null;
	}
	
	/// <summary>
	/// Reverts first, so that no renderer is left pointing at a destroyed copy, then drops every
	/// entry.
	/// </summary>
	public void Clear() {
		RevertVertexColor();

		for(int i = 0; i < m_ListMesh.Count; ++i) {
			m_ListMesh[i].Clear();
		}
		
		m_ListMesh.Clear();
	}

	/// <summary>
	/// Replaces an existing entry for the same object. The mesh and materials captured here are
	/// what RevertVertexColor restores later.
	/// </summary>
	public void AddColorBuffer(GameObject obj , Color[] colorbuffer) {
		int find_index = -1;
		
		for(int i = 0; i < m_ListMesh.Count; ++i) {
			if(m_ListMesh[i].ObjectLink != obj) {
				continue;
			}
			
			find_index = i;
		}
		
		if(find_index >= 0) {
			m_ListMesh[find_index].Clear();
			m_ListMesh.RemoveAt(find_index);
		}

		MeshItem item = new MeshItem();
		item.ObjectLink = obj;
		item.VertexColorBuffer = colorbuffer;
		
		if(null != obj.GetComponent<MeshFilter>()) {
			item.OriginalMesh = obj.GetComponent<MeshFilter>().sharedMesh;
		}
		if(null != obj.GetComponent<MeshRenderer>()) {
			item.OriginalMaterial = obj.GetComponent<MeshRenderer>().sharedMaterials;
		}
		
		m_ListMesh.Add(item);
	}
	
	/// <summary>
	/// Destroys the copies, then restores the originals on every renderer in this object and its
	/// children that has an entry. The materials are restored even when the stored array is null.
	/// </summary>
	public void RevertVertexColor() {
		UsingVertexColor = false;
		for(int i = 0; i < m_ListMesh.Count; ++i) {
			m_ListMesh[i].Clear();
		}
		
		MeshRenderer[] array = this.gameObject.GetComponentsInChildren<MeshRenderer>();
		foreach(MeshRenderer renderer in array) {
			MeshItem item = GetMeshItem(renderer.gameObject);
			if(null == item) {
				continue;
			}
			
			MeshFilter filter = renderer.GetComponent<MeshFilter>();
			if(null != filter) {
				filter.sharedMesh = item.OriginalMesh;
			}
			
			if(null != renderer)
			{
				renderer.sharedMaterials = item.OriginalMaterial;
			}
			
			MeshCollider collider = renderer.GetComponent<MeshCollider>();
			if(null != collider) {
				collider.sharedMesh = item.OriginalMesh;
			}
		}
	}
	
	/// <summary>
	/// Rebuilds the copies for every entry, then points each matched child's filter, renderer and
	/// collider at them.
	/// </summary>
	public void ApplyVertexColor() {
		UsingVertexColor = true;
		for(int i = 0; i < m_ListMesh.Count; ++i) {
			m_ListMesh[i].CreateBuffer();
		}
		
		MeshRenderer[] array = this.gameObject.GetComponentsInChildren<MeshRenderer>();
		foreach(MeshRenderer renderer in array) {
			MeshItem item = GetMeshItem(renderer.gameObject);
			if(null == item) {
				continue;
			}
			
			MeshFilter filter = renderer.GetComponent<MeshFilter>();
			if(null != filter) {
				filter.sharedMesh = item.VertexColorMesh;
			}
			
			if(null != renderer && null != item.VertexColorMaterial)
			{
				renderer.sharedMaterials = item.VertexColorMaterial;
			}
			
			MeshCollider collider = renderer.GetComponent<MeshCollider>();
			if(null != collider) {
				collider.sharedMesh = item.VertexColorMesh;
			}
		}
	}

	/// <summary>
	/// Start and OnDestroy pair up, so the copies exist only while this component is alive.
	/// </summary>
	private void Start() {
		ApplyVertexColor();
	}

	private void OnDestroy() {
		RevertVertexColor();
	}
}
