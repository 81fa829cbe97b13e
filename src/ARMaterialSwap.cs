/*
 * Temporarily swaps every skinned mesh under this object to a tinted silhouette material. Awake
 * pairs each SkinnedMeshRenderer with its original shared material and a new silhouette material
 * using the same texture. SwapMaterial applies the silhouettes for a duration. UpdateMaterialSwap,
 * run in LateUpdate, fades them, blinks them or holds them, then restores the originals when the
 * time runs out.
 */
using UnityEngine;

// ベースマテリアルを差し替えて、シルエット用マテリアルで置換する
public class ARMaterialSwap : MonoBehaviour {
    private MaterialSwap[] _MaterialSwap;
    private bool _MaterialSwapEnabled = false;
    private float _MaterialSwapStart = 0f;
    private float _MaterialSwapDuration = 0f;
    private TYPE _MaterialSwapType;
    private float _MaterialSwapMaxAlphaValue = 1.0f;

    public enum TYPE
    {
        FIXED,
        ALPHAFLOW,
        BLINK,
    };


    // 外部公開
    public void SwapMaterial(float duration, Color color, TYPE type, float alpha) {
        // A call made while an earlier swap is still running is ignored, not queued; once its time
        // has passed, a new swap may start even though the state is still marked enabled.
        if (_MaterialSwapEnabled && _MaterialSwapStart + _MaterialSwapDuration > Time.time) {
            return;
        }

        _MaterialSwapEnabled = true;
        _MaterialSwapType = type;
        _MaterialSwapMaxAlphaValue = alpha;
        _MaterialSwapDuration = duration;
        _MaterialSwapStart = Time.time;

        foreach (var sw in _MaterialSwap)
        {
            sw._Renderer.sharedMaterial = sw._CustomMaterials;
            // Each silhouette material was created for this renderer in Awake, so setting its
            // color tints only this object's meshes.
            sw._CustomMaterials.color = new Color(color.r, color.g, color.b, alpha);
        }
    }

    // 元のマテリアルに戻す
    public void RevertSwapMaterial()
    {
        _MaterialSwapEnabled = false;
        // A zero duration ending now makes UpdateMaterialSwap return early on following frames.
        _MaterialSwapStart = Time.time;
        _MaterialSwapDuration = 0f;
        foreach (var sw in _MaterialSwap)
        {
            sw._Renderer.sharedMaterial = sw._OriginMaterials;
        }
    }

	void UpdateMaterialSwap()
	{
        if (!_MaterialSwapEnabled && Time.time >= _MaterialSwapStart + _MaterialSwapDuration)
        {
            return;
        }

        // Expiry is checked before the effects below, so they only run while elapsed time is under
        // the duration, which also keeps the divisor in the fade above zero.
        if (_MaterialSwapEnabled && Time.time >= _MaterialSwapStart + _MaterialSwapDuration)
        {
            _MaterialSwapEnabled = false;
            foreach (var sw in _MaterialSwap)
            {
                sw._Renderer.sharedMaterial = sw._OriginMaterials;
            }
        }

        if (_MaterialSwapEnabled && _MaterialSwapType == TYPE.ALPHAFLOW)
        {
            // Alpha falls linearly from the maximum to 0: with maximum 1 and duration 2, it is
            // 0.75 after 0.5 seconds.
            var a = _MaterialSwapMaxAlphaValue - _MaterialSwapMaxAlphaValue * (Time.time - _MaterialSwapStart) / _MaterialSwapDuration;
            foreach (var sw in _MaterialSwap)
            {
                var col = sw._CustomMaterials.color;
                col.a = a;
                sw._CustomMaterials.color = col;
            }
        }
        if (_MaterialSwapEnabled && _MaterialSwapType == TYPE.BLINK)
        {
            // The materials alternate every 0.1 seconds, starting with the original. At 0.25
            // seconds the interval index is 2, which is even, so the original shows.
            bool even = ((int)((Time.time - _MaterialSwapStart) / 0.1f) % 2 == 0);
            foreach (var sw in _MaterialSwap)
            {
				if(even){
	                sw._Renderer.sharedMaterial = sw._OriginMaterials;
				}
				else{
	                sw._Renderer.sharedMaterial = sw._CustomMaterials;
				}
            }
        }
	}

    void OnDestroy() {
        foreach (var sw in _MaterialSwap)
        {
            // Only the silhouette materials created in Awake are destroyed; the original materials
            // were not created here.
            Destroy(sw._CustomMaterials);
        }
    }

    private class MaterialSwap
    {
        public SkinnedMeshRenderer _Renderer;
        public Material _OriginMaterials;
        public Material _CustomMaterials;
    }

    // Use this for initialization
    void Awake()
    {
        // 登録
        var skin = gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
        // Renderers are collected once, so children added later are not swapped.
        _MaterialSwap = new MaterialSwap[skin.Length];
        for (int n = 0; n < skin.Length; n++)
        {
            _MaterialSwap[n] = new MaterialSwap();
            _MaterialSwap[n]._Renderer = skin[n];
            _MaterialSwap[n]._OriginMaterials = skin[n].sharedMaterial;
            // Original shaders whose name contains "Decal" get the Silhouette2D shader, and all
            // others get Silhouette2DA.
            if (_MaterialSwap[n]._OriginMaterials.shader.name.Contains("Decal"))
            {
                _MaterialSwap[n]._CustomMaterials = new Material(Shader.Find("Custom01/Image/Silhouette2D"));
            }
            else
            {
                _MaterialSwap[n]._CustomMaterials = new Material(Shader.Find("Custom01/Image/Silhouette2DA"));
            }
            // Copying the texture, offset and scale makes the silhouette cover the same texels as
            // the original material.
            _MaterialSwap[n]._CustomMaterials.mainTexture = _MaterialSwap[n]._OriginMaterials.mainTexture;
            _MaterialSwap[n]._CustomMaterials.mainTextureOffset = _MaterialSwap[n]._OriginMaterials.mainTextureOffset;
            _MaterialSwap[n]._CustomMaterials.mainTextureScale = _MaterialSwap[n]._OriginMaterials.mainTextureScale;
        }
    }

    // 表示用追従
    void LateUpdate()
    {
        UpdateMaterialSwap();
    }
}
