/*
 * Holds a named set of image styling values, covering corners, padding, opacity, shadow,
 * background and watermark. They are plain settable properties with no checks, so unset ones keep
 * their type defaults of null, 0 or false.
 */
namespace WinSnapper
{
    public class Preset
    {
        public string Name { get; set; }
        public double CornerRadius { get; set; }
        public double HorizontalPadding { get; set; }
        public double VerticalPadding { get; set; }
        public double ImageOpacity { get; set; }
        public double ShadowDistance { get; set; }
        public double ShadowStrength { get; set; }
        public string BackgroundName { get; set; }
        public string BackgroundSize { get; set; }
        public double BackgroundScale { get; set; }
        public bool ShowWatermark { get; set; }
        public string WatermarkText { get; set; }
    }
}
