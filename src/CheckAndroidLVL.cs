using UnityEngine;
using System.Collections;
using System.Threading.Tasks;
using GooglePlayLicensing;

// @ Google Play licence check (LVL) : the lobby waits on IsBusy before login and locks stages past 111060 when not validated
public class CheckAndroidLVL : MonoBehaviour {
	public static bool IsValidated { get; private set; }
	public static bool IsBusy { get; private set; }
	public static string LVLResponseData { get; private set; }
	public static string LVLSignature { get; private set; }

	void Start() {
		TryLVLCheck();
	}

	/// <summary>
	/// IsBusy keeps a second check from starting while one is pending. The state is static, so all
	/// instances share it.
	/// </summary>
	public void TryLVLCheck() {
		if (IsBusy) return;
		IsBusy = true;
		StartCoroutine(WaitResponse(LicenseService.CheckAccess("com.example.lobbygame", (int)(Random.value * int.MaxValue))));
	}

	/// <summary>
	/// Polled once per frame. Results are read only after the task completes, and IsBusy is cleared
	/// last.
	/// </summary>
	IEnumerator WaitResponse(Task<LicenseResponse> request) {
		while (!request.IsCompleted) yield return null;
		IsValidated = request.Result.ResponseCode == LicenseService.LICENSED;
		LVLResponseData = request.Result.SignedData;
		LVLSignature = request.Result.Signature;
		IsBusy = false;
	}
}
