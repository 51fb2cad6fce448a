// Stand-in for Control.DeviceDpi, which the reference assemblies hold and Mono's WinForms lacks
// (MissingMethodException at run time). The DPI is read from the control's Graphics instead.
namespace MZ700GraphicConverterCs;

public sealed partial class SelectionPictureBox
{
    private new int DeviceDpi
    {
        get
        {
            using Graphics graphics = CreateGraphics();
            return (int)Math.Round(graphics.DpiX);
        }
    }
}
