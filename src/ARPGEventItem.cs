/*
 * Wraps an arbitrary event payload; Type reports its runtime type.
 */
using UnityEngine;

public class ARPGEventItem
{
    public System.Object eventdata;

    public System.Type Type { get { return eventdata.GetType(); } }

    public ARPGEventItem(System.Object _data)
    { eventdata = _data; }
}
