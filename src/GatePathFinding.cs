using UnityEngine;

/// <summary>
/// ExportingGate is serializable so Unity can store it in serialized assets and fields.
/// </summary>
public class GatePathFinding
{
	// gates exported from the stage editor
	[System.Serializable]
	public class ExportingGate
	{
	}
}
