using UnityEngine;
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using MiniJSON;

using Debug = UnityEngine.Debug;

public class ARDBAccess2 : MonoBehaviour
{
	//! DB 인스턴스.
	private static ARDBAccess2 Instance;
	static ARDBAccess2() {}
	
	//! DB 테이블.
	private Dictionary< int,     object > m_ClassDBTable	= new Dictionary< int,     object >();
	
	//! DB 인덱스.
	private Dictionary< string,  int    > m_ClassDBIndex	= new Dictionary< string,  int    >();

	/*
	 * 인스턴스.
	 */
	public static ARDBAccess2 CreateDB()
	{
		// Returns the cached instance, or else reuses a "SystemClassDB2" object that already
		// carries this component. An object of that name without the component is destroyed and
		// rebuilt. The new instance is filled from the cached server copy outside the editor, and
		// from the bundled resource otherwise.
		if ( Instance != null ) return Instance;
		GameObject gameDB		= GameObject.Find( "SystemClassDB2" );
		ARDBAccess2 classDB;
		if ( gameDB != null ) classDB	= gameDB.GetComponent<ARDBAccess2>();
		else classDB			= null;
		if ( gameDB != null && classDB != null ) return classDB;

		if ( gameDB != null ) Destroy( gameDB );
		gameDB					= new GameObject( "SystemClassDB2" );
		classDB					= gameDB.AddComponent<ARDBAccess2>();
		Instance				= classDB;
		if ( !Application.isEditor && PlayerPrefs.HasKey( "gamedatabase_cache" ) )
			classDB.AddDBFromServer( PlayerPrefs.GetString( "gamedatabase_cache" ) );
		else
			classDB.LoadDB( "TextAsset/json_db" );
		return classDB;
	}
	
	/*
	 * 버전.
	 */
	public int Version { get; private set; }
	
	/*
	 * 초기화.
	 */
	void Awake()
	{
	}

	void OnDestroy() {

		// Clearing the tables and Instance lets the next CreateDB build and load a fresh instance.
		Clear();

		Instance			= null;
	}

	//조회한 테이블값 다 날림.
	public void Clear()
	{
		m_ClassDBTable.Clear();
		m_ClassDBIndex.Clear();
	}
	
	//! 리소스로부터 JSON 파일을 로드한다.
	public void LoadDB( string name )
	{
		TextAsset asset		= Resources.Load( name, typeof( TextAsset ) ) as TextAsset;
		if ( asset != null ) AddDB( asset.text );
	}
	
	/*
	 * 인덱스 생성.
	 */
	private string CreateIndex( int classid, object fieldname )
	{
		// Labels are shared by each block of 10000 ids: the id is rounded down to a multiple of
		// 10000 and appended. Example: id 12345 with label "hp" gives "hp+10000".
		return fieldname.ToString() + "+" + ( (int)( classid / 10000f ) * 10000 );
	}

	public void AddDB( string json )
	{
		Dictionary< string, object > dic = Json.Deserialize( json ) as Dictionary< string, object >;
		if( dic.ContainsKey( "version" ) ){
			Version = Convert.ToInt32(dic["version"]);
		}
		foreach ( string key in dic.Keys ) {
			if ( key == ("width")	) continue;
			if ( key == ("height")	) continue;
			if ( key == ("version")	) continue;

			int parsed;
			//숫자 row ( key + column ) 별로 데이터가 있는 row면
			if ( int.TryParse( key, out parsed ) )
			{
				//숫자
				int index_row         = Convert.ToInt32( key ) / 1000;
				//column
				int index_column      = Convert.ToInt32( key ) % 1000;

				//- 키 중복 체크
				if ( m_ClassDBTable.ContainsKey( (index_row * 1000) + index_column ) ) {
					// A numeric key is row * 1000 + column, with column 0 to 999. A repeated key
					// is logged and the later value replaces the earlier one, also across separate
					// calls.
					Debug.Log( "DB Conflict [" + index_row + ", " + index_column + "] : " + m_ClassDBTable[(index_row * 1000) + index_column] );
					m_ClassDBTable.Remove( (index_row * 1000) + index_column );
				}

				//- 내부 테이블 셋팅
				var val					= dic[key];
				// Numeric JSON values are stored as float. Integers above 16777216 lose precision,
				// and readers see Single, not Int64 or Double.
				if		( val != null && val.GetType() == typeof( System.Int64  ) ) m_ClassDBTable.Add( (index_row * 1000) + index_column, (float)(Int64 )val );
				else if	( val != null && val.GetType() == typeof( System.Double ) ) m_ClassDBTable.Add( (index_row * 1000) + index_column, (float)(Double)val );
				else m_ClassDBTable.Add( (index_row * 1000) + index_column, val );

				//- 인덱스 등록
				if ( index_row % 10000 == 0 ) {
					// Rows whose id is a multiple of 10000 are header rows, and each cell value
					// there is a column label. Example: key "10000003" holding "hp" maps
					// "hp+10000" to column 3, so GetDBValue(10025, "hp") reads key 10025003. The
					// first registration of a label wins.
					string idx				= CreateIndex( index_row, val );
					if ( !m_ClassDBIndex.ContainsKey( idx ) ) {
						m_ClassDBIndex.Add( idx, index_column );
					}
				}
			}
			//  : row에 대한 column 인덱스 정보.
			else
			{
				//- 이미 인덱스 정보가 있으면 제외 ( 숫자키 ( key + column ) 보다 빨리 들어온 인덱스 정보.
				if ( !m_ClassDBIndex.ContainsKey( key ) ) {
					// A non-numeric key gives the column for a label directly. An entry already
					// present is kept, whichever path added it first.
					m_ClassDBIndex.Add( key, Convert.ToInt32( dic[key] ) );
				}
			}
		}
	}

	public void AddDBFromServer( string json )
	{
		Dictionary< string, object > dic = Json.Deserialize( json ) as Dictionary< string, object >;

		if( !dic.ContainsKey( "gamedb" ) ) {
			return;
		} else {
			// The raw text is cached only when it has a "gamedb" member, and CreateDB reloads it
			// from this cache on the next start.
			PlayerPrefs.SetString("gamedatabase_cache", json);
		}

		if( dic.ContainsKey( "version" ) ){
			Version = Convert.ToInt32(dic["version"]);
		}
		Dictionary< string, object > db = (Dictionary< string, object >)dic["gamedb"];

		foreach ( string key in db.Keys ) {
			if ( key == ("width")	) continue;
			if ( key == ("height")	) continue;
			if ( key == ("version")	) continue;

			int parsed;
			//숫자 row ( key + column ) 별로 데이터가 있는 row면
			if ( int.TryParse( key, out parsed ) )
			{
				//숫자
				int index_row         = Convert.ToInt32( key ) / 1000;
				//column
				int index_column      = Convert.ToInt32( key ) % 1000;

				//- 키 중복 체크
				if ( m_ClassDBTable.ContainsKey( (index_row * 1000) + index_column ) ) {
					Debug.Log( "DB Conflict [" + index_row + ", " + index_column + "] : " + m_ClassDBTable[(index_row * 1000) + index_column] );
					m_ClassDBTable.Remove( (index_row * 1000) + index_column );
				}

				//- 내부 테이블 셋팅
				var val					= db[key];
				if		( val != null && val.GetType() == typeof( System.Int64  ) ) m_ClassDBTable.Add( (index_row * 1000) + index_column, (float)(Int64 )val );
				else if	( val != null && val.GetType() == typeof( System.Double ) ) m_ClassDBTable.Add( (index_row * 1000) + index_column, (float)(Double)val );
				else m_ClassDBTable.Add( (index_row * 1000) + index_column, val );

				//- 인덱스 등록
				if ( index_row % 10000 == 0 ) {
					string idx				= CreateIndex( index_row, val );
					if ( !m_ClassDBIndex.ContainsKey( idx ) ) {
						m_ClassDBIndex.Add( idx, index_column );
					}
				}
			}
			//  : row에 대한 column 인덱스 정보.
			else
			{
				//- 이미 인덱스 정보가 있으면 제외 ( 숫자키 ( key + column ) 보다 빨리 들어온 인덱스 정보.
				if ( !m_ClassDBIndex.ContainsKey( key ) ) {
					m_ClassDBIndex.Add( key, Convert.ToInt32( db[key] ) );
				}
			}
		}
	}

	public bool IsExist( int ID ) {
		// A row counts as present when its column 1 cell exists.
		return m_ClassDBTable.ContainsKey( ( ID * 1000 ) + 1 );
	}

	//////////////////////////////////////////////////////////////////////
	//! 테이블 값을 반환한다.
	public object GetDBValue( int ID, object column )
	{
		//- 인덱스 본식
		//- 인덱싱 : 1의자리가 0인 것들 열번호 ( column ) 가 모두 인덱싱 된다.
		//- 	 key : 레이블
		//- 	item : 몇 번째 열이냐
		string index						= CreateIndex( ID, column );		
		// Returns null when the label is not indexed for this id's block or when the row lacks
		// that column.
		if ( m_ClassDBIndex.ContainsKey( index ) )
		{
			int n_Index						= ( ID * 1000 ) + m_ClassDBIndex[ index ];
			if ( m_ClassDBTable.ContainsKey( n_Index ) ) return m_ClassDBTable[ n_Index ];
			else return null;
		}
		else return null;
	}
	//! 숫자 값을 반환한다.
	public float GetDBNumber( int ID, object column )
	{
		//- 인덱스 본식
		//- 인덱싱 : 1의자리가 0인 것들 열번호 ( column ) 가 모두 인덱싱 된다.
		//- 	 key : 레이블
		//- 	item : 몇 번째 열이냐
		object val							= GetDBValue( ID, column );
		if ( val == null ) return 0.0f;
		if ( val.GetType() == typeof( System.Int64  ) ) return (float)(Int64 )val;
		if ( val.GetType() == typeof( System.Double ) ) return (float)(Double)val;
		if ( val.GetType() == typeof( System.Single ) ) return (Single)val;
		if ( val.GetType() == typeof( int           ) ) return (int         )val;
		return (float)Convert.ToDouble( val );
	}
	//! 정수 값을 반환한다.
	public int GetDBInteger( int ID, object column )
	{
		//- 인덱스 본식
		//- 인덱싱 : 1의자리가 0인 것들 열번호 ( column ) 가 모두 인덱싱 된다.
		//- 	 key : 레이블
		//- 	item : 몇 번째 열이냐
		return (int)( GetDBNumber( ID, column ) );
	}
	//! 스트링 값을 반환한다.
	public string GetDBString( int ID, object column )
	{
		//- 인덱스 본식
		//- 인덱싱 : 1의자리가 0인 것들 열번호 ( column ) 가 모두 인덱싱 된다.
		//- 	 key : 레이블
		//- 	item : 몇 번째 열이냐
		object val							= GetDBValue( ID, column );
		return ( val == null ) ? null : Convert.ToString( val );
	}
	//! 파라미터 분리.
	public static string[] ParseMultiString( string val, string div = ";" )
	{
		// div must be exactly one character, because char.Parse throws otherwise. Empty parts and
		// single spaces are dropped: "1;;2; " gives {"1","2"}.
		string[] p							= Convert.ToString( val ).Split( char.Parse( div ) );
		List< string > p_LPart				= new List< string >();
		p_LPart.Clear();
		//객체 생성.
		for ( int i = 0; i < p.Length; i++ )
		{
			//- 분리된 문자 크기 0 이상이고
			if ( p[i].Length <= 0 ) continue;
			//- 분리된 문자열이 " "가 아니면.
			if ( p[i].Length == 1 && p[i][0] == ' ' ) continue;
			p_LPart.Add( p[i] );
		}
		return p_LPart.ToArray();
	}
	//! 멀티 스트링 값을 반환한다.
	public string[] GetDBMultiString( int ID, object column, string div = ";" )
	{
		//- 인덱스 본식
		//- 인덱싱 : 1의자리가 0인 것들 열번호 ( column ) 가 모두 인덱싱 된다.
		//- 	 key : 레이블
		//- 	item : 몇 번째 열이냐
		object val							= GetDBValue( ID, column );
		// Null means the cell is missing. An empty array means it held only separators.
		if ( val == null ) return null;
		return ARDBAccess2.ParseMultiString( Convert.ToString( val ), div );
	}
	//! 멀티 숫자 값을 반환한다.
	public float[] GetDBMultiNumber( int ID, object column, string div = ";" )
	{
		//- 인덱스 본식
		//- 인덱싱 : 1의자리가 0인 것들 열번호 ( column ) 가 모두 인덱싱 된다.
		//- 	 key : 레이블
		//- 	item : 몇 번째 열이냐
		object val							= GetDBValue( ID, column );
		if ( val == null ) return null;
		string[] strs						= ARDBAccess2.ParseMultiString( Convert.ToString( val ), div );
		List< float > value					= new List< float >();
		foreach ( string str in strs ) value.Add( Convert.ToSingle( str ) );
		return value.ToArray();
	}
	//! 멀티 정수 값을 반환한다.
	public int[] GetDBMultiInteger( int ID, object column, string div = ";" )
	{ 
		//- 인덱스 본식
		//- 인덱싱 : 1의자리가 0인 것들 열번호 ( column ) 가 모두 인덱싱 된다.
		//- 	 key : 레이블
		//- 	item : 몇 번째 열이냐
		object val							= GetDBValue( ID, column );
		if ( val == null ) return null;
		string[] strs						= ARDBAccess2.ParseMultiString( Convert.ToString( val ), div );
		List< int > value					= new List< int >();
		foreach ( string str in strs ) value.Add( Convert.ToInt32( str ) );
		return value.ToArray();
	}

	public T GetDBEnum<T>( int ID, object column ) {
		string str							= GetDBString( ID, column );
		if ( str == null || str.Length <= 0 ) return default(T);
		// Empty or missing cells give default(T). Enum.Parse matches names case-sensitively and
		// throws on an unknown name.
		return ( T )System.Enum.Parse( typeof( T ), str );
	}
}
