// A host: the viewport on a form, drawing three positions and a box in the view named on the
// command line (Front, Left or Top, with the 2D calls), else in Perspective with the 3D calls.
using System;
using System.Windows.Forms;
using unmanaged;
using VsdPosViewport;

static class Program
{
    /// <summary>
    /// The first nine values are three positions of x, y, z, read from offsets 0, 3 and 6; the
    /// other 24 are eight box corners from offset 9.
    /// </summary>
    static float[] site = { -80, 0, 0,  0, 0, -30,  80, 0, 0,
                            -100, 0, -50,  100, 0, -50,  100, 0, 50,  -100, 0, 50,
                            -100, 60, -50,  100, 60, -50,  100, 60, 50,  -100, 60, 50 };

    [STAThread]
    static unsafe void Main(string[] args)
    {
        // Enum.Parse matches the argument after the VIEWT_ prefix ignoring case, so front works as
        // Front; an unknown name throws.
        var view = args.Length > 0 ? (VIEWPORT_TYPE)Enum.Parse(typeof(VIEWPORT_TYPE), "VIEWT_" + args[0], true) : VIEWPORT_TYPE.VIEWT_Perspective;
        bool flat = view != VIEWPORT_TYPE.VIEWT_Perspective;
        var control = new VsdPosViewportControl();
        control.SetRenderer(ManagedWrapper.createSoftwareRender());
        control.SetEnvironmentManager(ManagedWrapper.createEnvironmentManager(0x87CEEB, 0x3C7A32));
        control.SetBackgroundColor(0x202020);
        control.SetSkyFlag(true);
        control.SetTerrainFlag(true);
        control.SetStageTranslation(0, -20, 0);
        control.SetStageOrientation(20, 0);
        control.viewport.SetType(view);
        // Only the Perspective view is given a camera position and rotation; the flat views keep
        // the viewport's own.
        if (!flat) {
            control.viewport.SetPosition(0, 60, 320);
            control.viewport.SetRotation(-10, 0, 0);
        }
        control.Paint += delegate {
            // fixed pins site only while the block runs, so the pointers handed to the draw calls
            // hold for this paint alone.
            fixed (float* points = site) {
                for (int i = 0; i < 9; i += 3) {
                    if (flat) control.DrawPosition2D(points + i, 0xFF0000, 0x00FF00, 0xFFFF00, 0x0000FF, 0xFFFFFF, 20);
                    else control.DrawPosition3D(points + i, 0xFF0000, 0x00FF00, 0xFFFF00, 0x0000FF, 0xFFFFFF, 20);
                }
                if (flat) control.DrawBoundingBox2D(points + 9, 0xFF8000);
                else control.DrawBoundingBox3D(points + 9, 0xFF8000);
            }
        };
        // The form's client area takes the control's size so the whole viewport shows.
        var form = new Form { Text = "VsdPosViewport " + view, ClientSize = control.Size };
        form.Controls.Add(control);
        Application.Run(form);
    }
}
