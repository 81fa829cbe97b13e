/*
 * Registry of loaded objects keyed by path; on Awake it registers itself with ARResource and
 * renames its GameObject to SystemName.
 */
using UnityEngine;
using System.Collections.Generic;

/// 指定ディレクトリに表示用イメージ（いま使ってないけど将来的にはテクスチャ以外の格納も有り得る）
public class ARImageCarrier : MonoBehaviour {
	public const string SystemName = "SystemImageCarrier";
	public List<Object> m_ImageCarrier = new List<Object>();
	public Dictionary<string, Object> m_ImageCarrierHash = new Dictionary<string, Object>();

	public void Reset()
	{
		m_ImageCarrier = new List<Object>();
		m_ImageCarrierHash = new Dictionary<string, Object>();
	}

	public void Add(string path, Object tex)
	{
		// Null objects and paths already present are ignored, so the first object added for a path
		// stays.
		if (tex == null || m_ImageCarrierHash.ContainsKey(path)) return;

		m_ImageCarrier.Add(tex);
		m_ImageCarrierHash.Add(path, tex);
	}

	public bool Contains(string path)
	{
		return m_ImageCarrierHash.ContainsKey(path);
	}

	public Object Get(string path)
	{
		if (!Contains(path)) return null;
		return m_ImageCarrierHash[path];
	}

	void Awake () {
        ARResource.SetImageCarrier(this);
		gameObject.name = SystemName;
	}
}
