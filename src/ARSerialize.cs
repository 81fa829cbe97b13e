/*
 * Turns an object's instance fields into a tree of dictionaries and lists by reflection, and
 * writes such a tree back into an existing object. Serialize hands each field to
 * SerializeRecursive, which stores enums by name, keeps primitives and strings, builds lists for
 * arrays and lists, and builds a nested dictionary keyed by field name for other classes and
 * structs. Deserialize reverses this through DeserializeRecursive, which sends arrays to
 * DeserializeArray and lists to DeserializeIList; both call back into DeserializeRecursive for
 * each element's fields. Only fields declared on each type itself are visited, not inherited ones,
 * and UnityEngine class-typed fields are skipped both ways.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class ARSerialize
{
    /// <summary>
    /// Adds exactly one entry named fieldname to dict, except for the skipped cases. otype is the
    /// declared type, but nested fields are read from the value's runtime type.
    /// </summary>
    static void SerializeRecursive(Dictionary<string, object> dict,
        object o, string fieldname, Type otype)
    {
        if (o == null)
        {
            // A null value is recorded as a null entry, which DeserializeRecursive reads back as
            // null.
            dict.Add(fieldname, null);
            return;
        }

        // UnityEngine class types add no entry at all. On the way back the missing key would set
        // the field to null, but the same check there returns first and leaves the field
        // untouched.
        if (otype.FullName.StartsWith("UnityEngine.") && otype.IsClass == true)
        {
            return;
        }

        if (o is System.Collections.IDictionary)
        {
            Debug.Log("Underconstruction(only primitives or string) : IDictionary("
                + otype.FullName + ", " + fieldname + ")");
            // Only pairs whose key and value are both primitive or string are copied; any other
            // pair is dropped without notice.
            Dictionary<object, object> d = new Dictionary<object, object>();
            foreach (object k in ((System.Collections.IDictionary)o).Keys)
            {
                object v = ((System.Collections.IDictionary)o)[k];
                if (k.GetType().IsPrimitive || k.GetType() == typeof(string))
                {
                    if (v.GetType().IsPrimitive || v.GetType() == typeof(string))
                    {
                        d.Add(k, v);
                    }
                }
            }
            dict.Add(fieldname, d);
        }
        else if (o is System.Collections.IList || otype.IsArray == true)
        {
            // Each element becomes null, its enum name, its primitive or string value, or a
            // dictionary of its declared fields, matching what DeserializeArray and
            // DeserializeIList expect per element.
            List<object> l = new List<object>();
            dict.Add(fieldname, l);

            foreach (object item in (System.Collections.IEnumerable)o)
            {
                if (item == null)
                {
                    l.Add(null);
                }
                else if (item.GetType().IsEnum == true)
                {
                    l.Add(item.ToString());
                }
                else if (item.GetType().IsPrimitive == true || item.GetType() == typeof(string))
                {
                    l.Add(item);
                }
                else if (item.GetType().IsClass == true ||
                        (item.GetType().IsPrimitive == false && item.GetType().IsValueType == true))
                {
                    Dictionary<string, object> temp = new Dictionary<string, object>();
                    l.Add(temp);

                    FieldInfo[] finfos = item.GetType().GetFields(BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < finfos.Length; ++i)
                    {
                        SerializeRecursive(temp, finfos[i].GetValue(item),
                            finfos[i].Name, finfos[i].FieldType);
                    }
                }
            }
        }
        else if (otype.IsEnum)
        {
            // Stored by name, for example "Red" for a member Red, so that Enum.Parse can read it
            // back.
            dict.Add(fieldname, o.ToString());
        }
        else if (otype.IsPrimitive || otype == typeof(string))
        {
            dict.Add(fieldname, o);
        }
        else if (otype.IsClass ||
                (otype.IsPrimitive == false && otype.IsValueType == true))
        {
            // The nested dictionary holds one entry per declared field of the value's runtime type
            // and is filled recursively.
            Dictionary<string, object> temp = new Dictionary<string, object>();
            dict.Add(fieldname, temp);

            FieldInfo[] finfos = o.GetType().GetFields(BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            for (int i = 0; i < finfos.Length; ++i)
            {
                SerializeRecursive(temp, finfos[i].GetValue(o),
                    finfos[i].Name, finfos[i].FieldType);
            }
        }
        else
        {
            // Reached for fields declared with an interface type other than IList or IDictionary;
            // no entry is added.
            Debug.Log("Unknown type : " + otype.FullName);
        }
    }

    /// <summary>
    /// obj must not be null, because GetType is called on it. The result holds one entry per
    /// declared instance field of obj's own type, except the skipped UnityEngine class fields.
    /// </summary>
    public static Dictionary<string, object> Serialize(object obj)
    {
        Dictionary<string, object> rt = new Dictionary<string, object>();
        Type type = obj.GetType();
        FieldInfo[] finfos = type.GetFields(BindingFlags.Public |
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        for (int i = 0; i < finfos.Length; ++i)
        {
            if (finfos[i].IsLiteral == true)
                continue;
            if (finfos[i].FieldType.FullName.StartsWith("UnityEngine.") && finfos[i].FieldType.IsClass == true)
            {
                continue;
            }
            SerializeRecursive(rt, finfos[i].GetValue(obj),
                finfos[i].Name, finfos[i].FieldType);
        }
        return rt;
    }

    /// <summary>
    /// Always replaces o with a new array sized to the list, so an existing array is discarded.
    /// Enum elements are parsed from names and primitives go through ChangeType, so a stored long 5
    /// becomes int 5. Class or struct elements are created with a parameterless constructor and
    /// filled from the dictionary at the same index.
    /// </summary>
    static void DeserializeArray(List<object> list, ref object o, string fieldname, Type otype)
    {
        Type eletype = otype.GetElementType();
        Array a = Array.CreateInstance(eletype, list.Count);
        o = a;

        for (int i = 0; i < list.Count; ++i)
        {
            object item = list[i];
            if (eletype.IsEnum == true)
            {
                a.SetValue(Enum.Parse(eletype, (string)item), i);
            }
            else if (eletype.IsPrimitive == true || eletype == typeof(string))
            {
                a.SetValue(Convert.ChangeType(item, eletype), i);
            }
            else if (eletype.IsClass == true || (eletype.IsPrimitive == false
                     && eletype.IsValueType == true))
            {
                object temp = Activator.CreateInstance(eletype);
                a.SetValue(temp, i);

                FieldInfo[] content = eletype.GetFields(BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                for (int j = 0; j < content.Length; ++j)
                {
                    // The field's current value is passed by ref so DeserializeRecursive can fill
                    // it in place or replace it.
                    object content_o = content[j].GetValue(temp);
                    DeserializeRecursive((Dictionary<string, object>)list[i], ref content_o,
                         content[j].Name, content[j].FieldType);

                    // A missing or null entry leaves content_o null, and Convert.ToInt32(null)
                    // gives 0; int and float fields are converted because the stored number may be
                    // of another numeric type.
                    if (content[j].FieldType == typeof(System.Int32))
                    {
                        content[j].SetValue(temp, Convert.ToInt32(content_o));
                    }
                    else if (content[j].FieldType == typeof(System.Single))
                    {
                        content[j].SetValue(temp, Convert.ToSingle(content_o));
                    }
                    else
                    {
                        content[j].SetValue(temp, content_o);
                    }

                }
            }
        }
    }

    /// <summary>
    /// Appends to the list already in o and keeps its existing items; a new list is created only
    /// when o is null. The element type comes from the int indexer property "Item", so a
    /// List&lt;int&gt; yields int.
    /// </summary>
    static void DeserializeIList(List<object> list, ref object o, string fieldname, Type otype)
    {
        object l = o;
        if (o == null)
        {
            l = Activator.CreateInstance(otype);
            o = l;
        }

        // Element entries are built the same way as in DeserializeArray, but each class or struct
        // element is added only after all of its fields are set.
        PropertyInfo elem = otype.GetProperty("Item", new Type[] { typeof(int) });
        Type eletype = elem.PropertyType;
        for (int i = 0; i < list.Count; ++i)
        {
            object item = list[i];
            if (eletype.IsEnum == true)
            {
                ((System.Collections.IList)l).Add(Enum.Parse(eletype, (string)item));
            }
            else if (eletype.IsPrimitive == true || eletype == typeof(string))
            {
                ((System.Collections.IList)l).Add(Convert.ChangeType(item, eletype));
            }
            else if (eletype.IsClass == true || (eletype.IsPrimitive == false
                     && eletype.IsValueType == true))
            {
                object temp = Activator.CreateInstance(eletype);

                FieldInfo[] content = eletype.GetFields(BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                for (int j = 0; j < content.Length; ++j)
                {
                    object content_o = content[j].GetValue(temp);
                    DeserializeRecursive((Dictionary<string, object>)list[i], ref content_o,
                         content[j].Name, content[j].FieldType);

                    if (content[j].FieldType == typeof(System.Int32))
                    {
                        content[j].SetValue(temp, Convert.ToInt32(content_o));
                    }
                    else if (content[j].FieldType == typeof(System.Single))
                    {
                        content[j].SetValue(temp, Convert.ToSingle(content_o));
                    }
                    else
                    {
                        content[j].SetValue(temp, content_o);
                    }

                }

                ((System.Collections.IList)l).Add(temp);
            }
        }
    }

    /// <summary>
    /// Fills or replaces o from dict[fieldname] according to otype; callers write the result back
    /// into the owning field afterwards.
    /// </summary>
    static void DeserializeRecursive(Dictionary<string, object> dict,
        ref object o, string fieldname, Type otype)
    {
        // A missing or null entry sets o to null, which drops an existing nested object and, after
        // Convert, turns an int or float field into 0.
        if (dict.ContainsKey(fieldname) == false ||
            dict[fieldname] == null)
        {
            o = null;
            return;
        }

        if (otype.FullName.StartsWith("UnityEngine.") && otype.IsClass == true)
        {
            return;
        }

        // Creates a new dictionary of the field's type and converts keys to string and values to
        // int, so {"a": 3L} yields "a" -> 3; only <string,int>-shaped targets can accept these
        // entries.
        if (o is System.Collections.IDictionary || typeof(System.Collections.IDictionary).IsAssignableFrom(otype))
        {
            Debug.Log("Underconstruction(only <string,int>) : IDictionary("
                + otype.FullName + ", " + fieldname + ")");
            o = Activator.CreateInstance(otype);
            System.Collections.IDictionary d = (System.Collections.IDictionary)dict[fieldname];
            foreach (object k in d.Keys)
            {
                object v = d[k];
                if (k.GetType().IsPrimitive || k.GetType() == typeof(string))
                {
                    if (v.GetType().IsPrimitive || v.GetType() == typeof(string))
                    {
                        ((System.Collections.IDictionary)o).Add(Convert.ToString(k), Convert.ToInt32(v));
                    }
                }
            }
        }
        else if (otype.IsArray == true)
        {
            // Arrays are tested before IList because arrays also implement IList, and only
            // DeserializeArray can create a correctly sized array.
            DeserializeArray((List<object>)dict[fieldname], ref o,
                         fieldname, otype);
        }
        else if (o is System.Collections.IList || typeof(System.Collections.IList).IsAssignableFrom(otype))
        {
            DeserializeIList((List<object>)dict[fieldname], ref o,
                         fieldname, otype);
        }
        else if (otype.IsEnum == true)
        {
            o = Enum.Parse(otype, (string)dict[fieldname]);
        }
        else if (otype.IsPrimitive == true || otype == typeof(string))
        {
            // The value is returned as stored; the caller converts it for int and float fields,
            // while other primitive fields such as bool take it as is.
            o = dict[fieldname];
        }
        else if (otype.IsClass == true ||
                (otype.IsPrimitive == false && otype.IsValueType == true))
        {
            // A class object that already exists is filled in place; for a struct, the fields are
            // set on the boxed copy, which then goes back to the caller through ref.
            if (o == null)
            {
                o = Activator.CreateInstance(otype);
            }
            FieldInfo[] finfos = otype.GetFields(BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            for (int i = 0; i < finfos.Length; ++i)
            {
                if (finfos[i].IsLiteral == true)
                    continue;
                object temp = finfos[i].GetValue(o);
                DeserializeRecursive((Dictionary<string, object>)dict[fieldname], ref temp,
                     finfos[i].Name, finfos[i].FieldType);
                if (finfos[i].FieldType == typeof(System.Int32))
                {
                    finfos[i].SetValue(o, Convert.ToInt32(temp));
                }
                else if (finfos[i].FieldType == typeof(System.Single))
                {
                    finfos[i].SetValue(o, Convert.ToSingle(temp));
                }
                else
                {
                    finfos[i].SetValue(o, temp);
                }
            }
        }
        else
        {
            Debug.Log("Unknown type : " + otype.FullName);
        }
    }

    /// <summary>
    /// obj must not be null. Its fields are set in place, and the ref is never reassigned. Each
    /// declared field is read from the entry with the same name in dict.
    /// </summary>
    public static void Deserialize(ref object obj, Dictionary<string, object> dict)
    {
        Type type = obj.GetType();
        FieldInfo[] finfos = type.GetFields(BindingFlags.Public |
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        for (int i = 0; i < finfos.Length; ++i)
        {
            if (finfos[i].IsLiteral == true)
                continue;
            if (finfos[i].FieldType.FullName.StartsWith("UnityEngine.") && finfos[i].FieldType.IsClass == true)
            {
                continue;
            }
            object temp = finfos[i].GetValue(obj);
            // Null fields are pre-filled so DeserializeRecursive has an object to populate:
            // strings become empty and other non-array types are created with a parameterless
            // constructor. Arrays stay null, because DeserializeArray creates them.
            if (temp == null)
            {
                if (finfos[i].FieldType == typeof(string))
                {
                    temp = string.Empty;
                }
                else if (finfos[i].FieldType.BaseType != typeof(Array))
                {
                    temp = Activator.CreateInstance(finfos[i].FieldType);
                }
            }
            DeserializeRecursive(dict, ref temp,
                finfos[i].Name, finfos[i].FieldType);
            // Convert makes stored numbers of other numeric types fit int and float fields, and it
            // also maps a null result to 0.
            if (finfos[i].FieldType == typeof(System.Int32))
            {
                finfos[i].SetValue(obj, Convert.ToInt32(temp));
            }
            else if (finfos[i].FieldType == typeof(System.Single))
            {
                finfos[i].SetValue(obj, Convert.ToSingle(temp));
            }
            else
            {
                finfos[i].SetValue(obj, temp);
            }
        }
    }
}
