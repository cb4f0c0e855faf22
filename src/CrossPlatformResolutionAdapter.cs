/*
 * Sizes the application window from the desktop resolution so it keeps the same share of screen
 * height that the design resolution has at 1080 pixels. Awake derives the height ratio and aspect
 * ratio from baseResolution and applies a size once. Update then polls at updateInterval and
 * reapplies whenever the desktop resolution changes or the window no longer matches the last
 * applied size.
 */
using UnityEngine;

public class CrossPlatformResolutionAdapter : RoboSim.SingletonMono<CrossPlatformResolutionAdapter>
{
    [Tooltip("设计分辨率：1080P下窗口分辨率（单位：像素）")]
    public Vector2 baseResolution = new Vector2(1600, 900);
    [Tooltip("是否保持宽高比")]
    public bool keepAspectRatio = true;
    [Tooltip("更新频率（秒）")]
    public float updateInterval = 1f;
    private float aspectRatio;   // 后续需要保持宽高比
    private float heightScale = 0.8333f;
    private float lastUpdateTime;
    private int targetWidth;
    private int targetHeight;

    private Resolution resolution;

    public void Awake()
    {
        // 设计分辨率：1080P高度下，窗口分辨率的比例
        heightScale = baseResolution.y / 1080f;
        // 获取当前设备屏幕分辨率
        resolution = Screen.currentResolution;
        // 设计分辨率：宽高比
        aspectRatio = baseResolution.x / baseResolution.y;
        // 设置窗口分辨率
        ApplyResolution();
    }

    private void Update()
    {
        // 只在设定的更新频率时间处理
        if (Time.realtimeSinceStartup - lastUpdateTime > updateInterval)
        {
            Resolution current = Screen.currentResolution;
            // A user resize also triggers this, because the window then differs from
            // targetWidth/targetHeight, so the window is snapped back to the computed size.
            if (current.width != resolution.width ||
                current.height != resolution.height ||
                Screen.width != targetWidth ||
                Screen.height != targetHeight
            ) {
                resolution = current;
                ApplyResolution();
            }

            lastUpdateTime = Time.realtimeSinceStartup;
        }
    }

    /// <summary>
    /// Example: a 1440-pixel-high screen gives height round(1440*0.8333)=1200 and width
    /// round(1200*1.7778)=2133.
    /// </summary>
    private void ApplyResolution()
    {
        // 以屏幕高度为准进行计算
        int height = Mathf.RoundToInt(resolution.height * heightScale);
        int width = keepAspectRatio ?
            Mathf.RoundToInt((height * aspectRatio)) :
            Mathf.RoundToInt(baseResolution.x * (height / baseResolution.y));
        // Sizes of 400 pixels wide or less are not applied, and the targets keep their previous
        // values.
        if (width > 400)
        {
            targetWidth = width;
            targetHeight = height;
            Screen.SetResolution(width, height, FullScreenMode.Windowed);
            Canvas.ForceUpdateCanvases();
        }
    }
}
