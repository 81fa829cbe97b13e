/*
 * Keeps one RichTailService object that survives scene loads and records a hash of the game's
 * code. GetManager reuses the object named RichTailService if it carries the component; otherwise
 * it destroys that object and builds a new one. apk_hash stays null until an instance's Awake has
 * run.
 */
using UnityEngine;
using System;
using System.IO;
using System.Security.Cryptography;

public class RichTailService : MonoBehaviour
{
	public static RichTailService GetManager()
	{
		GameObject managerobj = GameObject.Find("RichTailService");
		RichTailService manager = null;
		if(managerobj != null)
		{
			manager = managerobj.GetComponent<RichTailService>();
		}
		if(managerobj != null && manager != null)
		{
			return manager;
		}
		if(managerobj != null)
		{
			Destroy(managerobj);
		}
		managerobj = new GameObject("RichTailService");
		manager = managerobj.AddComponent<RichTailService>();
		DontDestroyOnLoad(managerobj);
		return manager;
	}
	// hash of the game's own package (its assembly file)
	public static string apk_hash { get; private set; }
	void Awake()
	{
		using(MD5 md5 = MD5.Create())
		{
			// This is the MD5 of the assembly file, as 32 lowercase hex characters without the
			// dashes that BitConverter puts between bytes.
			apk_hash = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(typeof(RichTailService).Assembly.Location))).Replace("-", "").ToLower();
		}
	}
}
