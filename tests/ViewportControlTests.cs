/*
 * Tests of VsdPosViewportControl that paint one frame on a real form with the software renderer
 * from ManagedWrapper and read pixels back from the control's color bitmap. Each test sets the
 * view type, stage or camera, calls Frame with a draw routine, and compares pixels with where the
 * flat or pinhole mapping puts them. The paint runs before Frame returns, so pixels can be read
 * straight after it. Tests run one at a time, since each shows a form and one reads back the
 * screen.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using unmanaged;
using VsdPosViewport;
using Xunit;
using static VsdPosViewport.Tests.Viewing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VsdPosViewport.Tests
{
    // A 400 x 400 control, centre 200, 200, on a form with a renderer from the stand-in. Frame
    // shows the form and paints with draw as the host's Paint handler; this[x, y] reads the frame.
    sealed unsafe class Viewing : IDisposable
    {
        /// <summary>
        /// Background is what each frame is cleared to, so a pixel equal to it is one nothing drew
        /// on; colors are 0xRRGGBB.
        /// </summary>
        public const uint Background = 0x101010, Box = 0xFF8000, Red = 0xFF0000, Green = 0x00FF00, Yellow = 0xFFFF00, Blue = 0x0000FF, White = 0xFFFFFF;
        public readonly VsdPosViewportControl Control = new VsdPosViewportControl();
        public readonly Form Form = new Form();
        Action<VsdPosViewportControl> draw = c => { };

        public Viewing(VIEWPORT_TYPE type)
        {
            Control.SetRenderer(ManagedWrapper.createSoftwareRender());
            Control.SetBackgroundColor(Background);
            Control.viewport.SetType(type);
            // The handler reads the draw field at paint time, so each Frame's routine replaces the
            // last without adding handlers.
            Control.Paint += delegate { draw(Control); };
            Form.ClientSize = Control.Size;
            Form.Controls.Add(Control);
        }

        public void Frame(Action<VsdPosViewportControl> draw)
        {
            this.draw = draw;
            // Show gives the control a window; Refresh then invalidates and paints at once, so
            // draw has run before Frame returns.
            Form.Show();
            Control.Refresh();
        }

        public uint this[int x, int y] {
            get { return ((PyroGear_Framework.Graphics.Bitmap*)Control.GetColorBitmap())->pixels[y * 400 + x]; }
        }

        // The location 0, 0, 0 and a cube of 100 about it, its corners in DrawBoundingBox's order.
        static readonly float[] points = { -50, -50, -50, 50, -50, -50, 50, -50, 50, -50, -50, 50,
                                           -50, 50, -50, 50, 50, -50, 50, 50, 50, -50, 50, 50, 0, 0, 0 };
        /// <summary>
        /// The array stays pinned for the life of the process, so Corners and Origin remain valid
        /// across every test.
        /// </summary>
        public static readonly float* Corners = (float*)GCHandle.Alloc(points, GCHandleType.Pinned).AddrOfPinnedObject();
        public static readonly float* Origin = Corners + 24;

        public static void Position2D(VsdPosViewportControl control)
        {
            // The arms are 20 long, so in the Top view the red arm's tip lands at 220, 200.
            control.DrawPosition2D(Origin, (int)Red, (int)Green, (int)Yellow, (int)Blue, (int)White, 20);
        }

        public void Dispose()
        {
            Form.Dispose();
        }
    }

    public unsafe class SurfaceAndFrameTests
    {
        [Fact]
        public void SurfaceShowsSkyAndTerrainOverTheBackground()
        {
            using (var v = new Viewing(VIEWPORT_TYPE.VIEWT_Front))
            using (var screen = new Bitmap(1, 1)) {
                v.Control.SetEnvironmentManager(ManagedWrapper.createEnvironmentManager(Blue, Green));
                v.Control.SetSkyFlag(true);
                v.Control.SetTerrainFlag(true);
                Assert.False(v.Control.IsInitialized());
                v.Control.ShowBuffer();
                v.Frame(c => { });
                Assert.True(v.Control.IsInitialized());
                var bitmap = (PyroGear_Framework.Graphics.Bitmap*)v.Control.GetColorBitmap();
                Assert.Equal(new Size(bitmap->width, bitmap->height), v.Control.Size);
                // Row 10 lies in the upper half, filled by the sky, and row 390 in the lower half,
                // filled by the terrain.
                Assert.Equal(new[] { Blue, Green }, new[] { v[100, 10], v[100, 390] });
                // Copying the screen pixel at the control's 100, 10 checks that the frame reached
                // the window, not just the bitmap; the mask drops the alpha.
                using (var graphics = Graphics.FromImage(screen)) {
                    graphics.CopyFromScreen(v.Control.PointToScreen(new Point(100, 10)), Point.Empty, screen.Size);
                }
                Assert.Equal((int)Blue, screen.GetPixel(0, 0).ToArgb() & 0xFFFFFF);

                v.Control.SetSkyFlag(false);
                v.Frame(c => { });
                Assert.Equal(Background, v[100, 10]);
            }
        }

        [Fact]
        public void StageAndCameraMoveWhatIsDrawn()
        {
            using (var v = new Viewing(VIEWPORT_TYPE.VIEWT_Top)) {
                v.Frame(Position2D);
                Assert.Equal(Red, v[220, 200]);
                // The stage translation adds 30 to x, moving the tip from 220 to 250.
                v.Control.SetStageTranslation(30, 0, 0);
                v.Frame(Position2D);
                Assert.Equal(Red, v[250, 200]);
                // The camera position is subtracted before mapping, so a camera at x 30 cancels
                // the stage's shift.
                v.Control.viewport.SetPosition(30, 0, 0);
                v.Frame(Position2D);
                Assert.Equal(Red, v[220, 200]);
            }
        }
    }

    public unsafe class DrawingTests
    {
        [Fact]
        public void Position2DHasItsArmsAndItsTag()
        {
            using (var v = new Viewing(VIEWPORT_TYPE.VIEWT_Top)) {
                v.Frame(Position2D);
                // In the Top view screen y grows with z, so green is at +z and blue at -z; 221 is
                // one past the red tip.
                Assert.Equal(new[] { Red, Green, Yellow, Blue, Background }, new[] { v[220, 200], v[200, 220], v[180, 200], v[200, 180], v[221, 200] });
                v.Frame(c => c.DrawPosition2D(Origin, (int)Red, 0, 0, 0, 0, 20, 2));
                Assert.Equal(Red, v[240, 200]);
                v.Control.viewport.SetType(VIEWPORT_TYPE.VIEWT_Front);
                v.Frame(Position2D);
                // In the Front view screen y falls as y rises, so 200, 181 is 19 above the
                // location, where the tag is.
                Assert.Equal(White, v[200, 181]);
            }
        }

        [Fact]
        public void Position3DRaisesItsTagAboveTheLocation()
        {
            using (var v = new Viewing(VIEWPORT_TYPE.VIEWT_Perspective)) {
                // From z 100, looking along -z, the location is 100 in front; the focal length is
                // 200 / tan 30°, about 346.
                v.Control.viewport.SetPosition(0, 0, 100);
                v.Frame(c => c.DrawPosition3D(Origin, 0, 0, 0, 0, (int)White, 20));
                // 200, 140 is 60 pixels up, about 17 units above the location at that distance;
                // 200, 220 below stays empty.
                Assert.Equal(new[] { White, Background }, new[] { v[200, 140], v[200, 220] });
            }
        }

        [Fact]
        public void BoxesMarkTheirCornersOnly()
        {
            using (var v = new Viewing(VIEWPORT_TYPE.VIEWT_Front)) {
                // Each mark runs 10 pixels in from its corner: 160 is marked, 161 and the edge's
                // middle are not, and the corner at 50, -50 reaches 240, 250.
                v.Frame(c => c.DrawBoundingBox2D(Corners, Box));
                // The corner at x -50, y 50 is the pixel 150, 150.
                Assert.Equal(new[] { Box, Box, Box, Background, Background }, new[] { v[160, 150], v[150, 160], v[240, 250], v[161, 150], v[200, 150] });
                v.Control.viewport.SetType(VIEWPORT_TYPE.VIEWT_Perspective);
                v.Control.viewport.SetPosition(0, 0, 300);
                v.Frame(c => c.DrawBoundingBox3D(Corners, Box));
                // The near face is 250 in front: its top left corner at 131, 131, its top edge's
                // middle at 200, 131.
                Assert.Equal(new[] { Box, Background, Background }, new[] { v[131, 131], v[200, 131], v[200, 200] });
            }
        }
    }
}
