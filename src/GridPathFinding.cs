using UnityEngine;

public class GridPathFinding
{
	// 2015-09-10 group1 - one cell of the stage grid
	[System.Serializable]
	public struct GridInfo
	{
		/// <summary>
		/// All three flags are false in a default cell.
		/// </summary>
		public bool m_Movable;
		public bool m_BlankGrid;
		public bool m_OnPathway;
	}
}
