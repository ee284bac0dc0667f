/*
 * Scrolls this renderer's texture by adding scrollVelocity times the frame time to its material's
 * main texture offset each frame, and puts the original shared material back on destroy.
 */
using UnityEngine;

public class BackgroundScroll : MonoBehaviour
{
    [SerializeField] private Vector2 scrollVelocity; // 滚动速度

    private Renderer targetRenderer;
    private Material originalMaterial;
    private Material material;

    void Awake()
    {
        targetRenderer = GetComponent<Renderer>();
        originalMaterial = targetRenderer.sharedMaterial;
        // Reading material makes a per-renderer copy, so the offset changes never touch the shared
        // asset.
        material = targetRenderer.material;
    }

    void Update()
    {
        material.mainTextureOffset += scrollVelocity * Time.deltaTime;
    }

    void OnDestroy()
    {
        if (targetRenderer && targetRenderer.sharedMaterial == material)
            targetRenderer.sharedMaterial = originalMaterial;
        // Edit Mode 下material会被留在内存，手动释放
        if (material)
            Destroy(material);
    }
}
