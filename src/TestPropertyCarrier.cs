/*
 * Attaches a list of named, typed properties to a GameObject and tags it with a subject category.
 * Each Item keeps its value in one of several serializable typed fields chosen by its TYPE. The
 * value property routes reads and writes to that field. Add, Replace, Remove, Contains and Get all
 * find items by name and act on the first match only.
 */
using UnityEngine;
using System.Collections.Generic;

// Test Version
public class TestPropertyCarrier : MonoBehaviour
{
	[System.Serializable] // only this can be show by inspector
	public class Item // item that can be showed
	{
		public string name;
		public TYPE type;
		// 실제 값 유형. 용량을 그닥 차지하지 않는 유니티 기본 자료형들은 그냥 전부 넣어준다.
		public bool data_bool;
		public int data_int;
		public float data_float;
		public string data_string;
		public Vector2 data_size;
		public Object data_object;
		
		public Item()
		{
			name = "null";
			type = TYPE.INTEGER;
			value = 0;
		}
		public Item(string _name, TYPE _type, object _obj)
		{
			name = _name;
			type = _type;
			value = _obj;
		}
		/// <summary>
		/// Inside the setter, value is the incoming object. SPEED shares data_float with FLOAT,
		/// RPCCALL shares data_string with STRING, and TEXTURE shares data_object with OBJECT.
		/// Fields belonging to other types are not cleared when the type changes. NONE and
		/// SEPERATOR store nothing and read back as null.
		/// </summary>
		public object value
		{
			set
			{
				switch(type)
				{
				case TYPE.INTEGER:
					// Unboxing needs exactly a boxed int, so a boxed long or float, or null,
					// throws.
					data_int = (int)value;
					break;
				case TYPE.FLOAT:
					// Convert.ToSingle accepts any convertible input: an int 3 becomes 3f and null
					// becomes 0.
					data_float = System.Convert.ToSingle( value );
					break;
				case TYPE.STRING:
					data_string = value.ToString();
					break;
				case TYPE.BOOLEAN:
					data_bool = (value != null && value.GetType() == typeof(bool)) ? (bool)value : false;
					break;
				case TYPE.SPEED:
					data_float = System.Convert.ToSingle( value );
					break;
				case TYPE.SIZE:
					if( value is Vector2 ) data_size = (Vector2)value;
					else data_size = Vector2.zero;
					break;
				case TYPE.RPCCALL:
					data_string = value.ToString();
					break;
				// object는 참조이기 때문에 이쪽이 용량을 제일 덜 차지한다.
				case TYPE.OBJECT:
					// Only an object whose exact type is GameObject (or Texture2D in the next
					// case) is stored; anything else leaves data_object as it was.
					if( value != null && value.GetType() == typeof( GameObject ) )
						data_object = (Object)value;
					break;
				case TYPE.TEXTURE:
					if( value != null && value.GetType() == typeof( Texture2D ) )
						data_object = (Object)value;
					break;
				}
			}
			get
			{
				switch(type)
				{
				case TYPE.INTEGER:
					return data_int;
				case TYPE.FLOAT:
					return data_float;
				case TYPE.STRING:
					return data_string;
				case TYPE.BOOLEAN:
					return data_bool;
				case TYPE.SPEED:
					return data_float;
				case TYPE.SIZE:
					return data_size;
				case TYPE.RPCCALL:
					return data_string;
				case TYPE.OBJECT:
					return data_object;
				case TYPE.TEXTURE:
					return data_object;
				default:
					return null;
				}
			}
		}
	}
	
	public enum SUBJECT
	{
		NONE = 0,
		PROP = 1,
		MOB = 2,
		TRIGGER = 3,
		STAGE = 100,
		BACKGROUND = 200,
		BACKGROUNDBOTTOM = 201,
	}
	public enum TYPE
	{
		NONE = 0,
		INTEGER = 1,
		FLOAT = 2,
		STRING = 3,
		BOOLEAN = 4,
		SPEED = 10,
		SIZE = 11,
		RPCCALL = 20,
		OBJECT = 30,
		TEXTURE = 31,
		SEPERATOR = 100,
	}
	
	//--------------------------------
	public string m_OriginalPrefabHead;
	public Object m_OriginalPrefab;
	public string m_OriginalPrefabDescription;
	public SUBJECT m_Subject;
	public List<Item> m_ItemCarrier = new List<Item>();
	
	//-------------------------------- methods
	public void Reset( TestPropertyCarrier pc_origin=null )
	{
		// Replacing the list drops every item. With pc_origin set, its items are re-added through
		// Add, so each one becomes a new Item while object references are shared.
		m_ItemCarrier = new List<Item>();
		if( pc_origin != null )
		{
			foreach( Item item in pc_origin.m_ItemCarrier )
				Add( item.name, item.type, item.value );
		}
	}
	
	public void Add(string name, TYPE type, object obj)
	{
		// Add keeps names unique: an existing name has its type and value overwritten. The type is
		// set first so the value lands in the field for the new type.
		if( ! Contains( name ) )
		{
			Item itemNEW = new Item( name, type, obj );
			m_ItemCarrier.Add( itemNEW );
		}
		else
		{
			foreach(Item item in m_ItemCarrier)
				if( item.name == name)
				{
					item.type = type;
					item.value = obj;
					break;
				}
		}
	}
	public void Replace( string original, string newname)
	{
		// newname is not checked against existing names, so a rename can leave two items with the
		// same name, and lookups then see only the first.
		foreach(Item item in m_ItemCarrier)
			if( item.name == original)
			{
				item.name = newname;
				break;
			}
	}
	public void Remove(string name)
	{
		for(int i=0; i<m_ItemCarrier.Count; ++i)
		{
			if( m_ItemCarrier[i].name != name ) continue;
			m_ItemCarrier.RemoveAt( i );
			break;
		}
	}
	public bool Contains( string name )
	{
		foreach(Item item in m_ItemCarrier)
			if( item.name == name )
				return true;
		return false;
	}
	public object Get(string name)
	{
		foreach(Item item in m_ItemCarrier)
			if( item.name == name )
				return item.value;
		return null;
	}

	private
	void		OnDrawGizmos()
	{
		MeshFilter[] mf = gameObject.GetComponentsInChildren<MeshFilter>();
		// A unit wire cube marks a carrier that has no mesh on itself or its children, so it still
		// shows in the Scene view.
		if( mf == null || mf.Length <= 0 )
		{
			Gizmos.DrawWireCube( transform.position, Vector3.one );
		}
	}
	
	void	OnDestroy()
	{
	}
	
	public void AddGuideObject() {}
	public void RemoveGuideObject() {}
}
