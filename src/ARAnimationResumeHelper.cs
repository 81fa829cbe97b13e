/*
 * Snapshots the first listed attack clip found playing on an Animation (its speed, time, the
 * caller's remaining duration and the object's yaw) so Resume can replay it from that point. Pause
 * must come before Resume, and Cancel drops the snapshot.
 */
using UnityEngine;
using System.Collections.Generic;

public class ARAnimationResumeHelper
{
	private string[]	name_list	= new string[] { "attack01", "attack02", "attack03", "attack04" };
	private List<string>		clipNameList	= new List<string>();

	public ARAnimationResumeHelper() {
		foreach( string name in name_list ) {
			AddClipName( name );
		}
	}

	public bool		enabled;
	public string	name;
	public float	speed;
	public float	time;
	public float	durationRemain;
	public float	rotation;

	public void		AddClipName( string name ) {
		clipNameList.Add( name );
	}

	public void Pause( Animation anim, float remainTime ) {
		// An idle Animation records nothing, and enabled keeps its earlier value.
		if( !anim.isPlaying ) return;

		for( int i=0; i < clipNameList.Count; i++ ) {
			if( anim[ clipNameList[i] ] == null ) continue;

			if( !anim.IsPlaying( clipNameList[i] ) ) continue;

			enabled			= true;
			name 			= clipNameList[i];
			speed			= anim[ clipNameList[i] ].speed;
			time 			= anim[ clipNameList[i] ].time;
			durationRemain	= remainTime;
			rotation	 	= anim.transform.eulerAngles.y;
			// The loop stops at the first match, so when several clips play, list order decides
			// which one is saved.
			break;
		}
	}

	public float Resume( Animation anim ) {
		// With no pending snapshot this returns 0. Otherwise enabled is cleared, so a second call
		// also returns 0.
		if( !enabled ) return 0.0f;
		anim[ name ].speed 			= speed;
		anim[ name ].time			= time;
		anim.Play( name );
		enabled						= false;
		// Only yaw is restored, and pitch and roll are set to zero.
		anim.transform.rotation 	= Quaternion.Euler( 0.0f, rotation, 0.0f );
		return durationRemain;
	}

	public void Cancel() {
		enabled	= false;
	}
}
