/*
 * Plain data record pairing an integer target with a start time and delay.
 */
using UnityEngine;

public class ARPGCOAXPROGRESS {
	public int Target;
	public float TimeStart;
	public float Delay;
}
