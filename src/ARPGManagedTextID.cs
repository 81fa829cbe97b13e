using UnityEngine;
using UnityEngine.UI;

public class ARPGManagedTextID : MonoBehaviour {
	public int m_TextClassID;

	// @ text of the DB for the language : text(Korean), text_jp, text_en
	public void ReplaceText(ARDBAccess2 DB, SystemLanguage language) {
		// Any language other than Korean or Japanese falls back to the English column.
		string field = "text_en";
		switch (language) {
		case SystemLanguage.Korean: field = "text"; break;
		case SystemLanguage.Japanese: field = "text_jp"; break;
		}
		GetComponent<Text>().text = DB.GetDBString(m_TextClassID, field);
	}
}
