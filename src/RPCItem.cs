/*
 * Binds a component's method, by name, as a Func<int, bool> delegate.
 */
using System;
using System.Reflection;
using UnityEngine;

public class RPCItem
{
    public Func<int, bool> action;

    public RPCItem(MonoBehaviour proc, MethodInfo _method) 
    {
        action = (Func<int, bool>)Delegate.CreateDelegate(typeof(Func<int, bool>), proc, _method.Name);
    }
}
