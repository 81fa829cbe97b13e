/*
 * Component holding a list of attachment model names, such as weapons.
 */
using UnityEngine;
using System.Collections.Generic;

public class ARPGMotionEvent : MonoBehaviour
{
    // 武器などのアタッチメントモデル名
    public List<string> m_ListAttachmentObject = new List<string>();
}
