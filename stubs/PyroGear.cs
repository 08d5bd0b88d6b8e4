// A plain stand-in for the native PyroGear libraries and their bridge, unmanaged.ManagedWrapper,
// which are not available here. It is no renderer: it keeps what the viewport control hands it,
// fills sky and terrain, draws plain lines into 32-bit bitmaps and shows the color bitmap.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using PGBitmap = PyroGear_Framework.Graphics.Bitmap;
using PGString = PyroGear_Framework.Collections.String;
using PyroGear_Framework.Hardware;
using PyroGear_Framework.Graphics;
using PyroGear_Fireworks.EnvironmentEngine;

namespace PyroGear_Framework.Hardware {
  public struct Window { public IntPtr handle; }
  public unsafe struct GDISurface { public Window* window; public PGBitmap* bitmap; }
}

namespace PyroGear_Framework.Graphics {
  // width x height pixels of 32 bits, row by row: 0xRRGGBB colors, or float depths.
  public unsafe struct Bitmap { public int width, height; public uint* pixels; }

  public unsafe struct SoftwareRender {
    public PGBitmap* color, depth;
    public int viewType;
    // x, y, z, then the rotations about x, y and z in degrees.
    public fixed double camera[6];
    public float* translation, scaling, orientation;
  }

  public struct Font { }
}

namespace PyroGear_Framework.Collections {
  public unsafe struct String { public char* text; }
}

namespace PyroGear_Fireworks.Positions {
  public struct SiteLibrary { }
}

namespace PyroGear_Fireworks.EnvironmentEngine {
  public struct EnvironmentManager { public uint skyColor, terrainColor; }
}

namespace unmanaged {
  public static unsafe class ManagedWrapper {
    // Zeroed unmanaged memory for count values.
    static T* New<T>(int count = 1) where T : unmanaged {
      byte* result = (byte*)Marshal.AllocHGlobal(Math.Max(1, count) * sizeof(T)).ToPointer();
      for (int i = 0; i < count * sizeof(T); i++) {
        result[i] = 0;
      }
      return (T*)result;
    }

    public static Window* createWindow(IntPtr handle) {
      Window* window = New<Window>();
      window->handle = handle;
      return window;
    }

    public static PGBitmap* createBitmap(int width, int height) {
      PGBitmap* bitmap = New<PGBitmap>();
      *bitmap = new PGBitmap { width = width, height = height, pixels = New<uint>(width * height) };
      return bitmap;
    }

    public static GDISurface* createGDISurface(Window* window, PGBitmap* bitmap) {
      GDISurface* surface = New<GDISurface>();
      *surface = new GDISurface { window = window, bitmap = bitmap };
      return surface;
    }

    public static SoftwareRender* createSoftwareRender() {
      return New<SoftwareRender>();
    }

    public static EnvironmentManager* createEnvironmentManager(uint skyColor, uint terrainColor) {
      EnvironmentManager* manager = New<EnvironmentManager>();
      *manager = new EnvironmentManager { skyColor = skyColor, terrainColor = terrainColor };
      return manager;
    }

    public static PGString* createString(PGString* str, char* text) {
      str->text = text;
      return str;
    }

    /// <summary>
    /// Draws the surface's bitmap, opaque, into the window with its top left corner at x, y.
    /// </summary>
    public static void gdiSurfaceFlip(Window* window, GDISurface* surface, int x, int y) {
      PGBitmap* bitmap = surface->bitmap;
      using (var image = new System.Drawing.Bitmap(bitmap->width, bitmap->height, PixelFormat.Format32bppArgb))
      using (var graphics = System.Drawing.Graphics.FromHwnd(window->handle)) {
        BitmapData data = image.LockBits(new Rectangle(0, 0, bitmap->width, bitmap->height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        for (int i = 0; i < bitmap->width * bitmap->height; i++) {
          ((uint*)data.Scan0)[i] = 0xFF000000 | bitmap->pixels[i];
        }
        image.UnlockBits(data);
        graphics.DrawImageUnscaled(image, x, y);
      }
    }

    /// <summary>
    /// Takes the targets, clears the color to the background and the depth to far. Filtering,
    /// wireframe and shading change nothing in plain lines.
    /// </summary>
    public static void softwareRenderBeginFrame(SoftwareRender* render, PGBitmap* color, PGBitmap* depth, uint backgroundColor, bool filtering, bool wireframe, uint wireframeColor, int shading) {
      render->color = color;
      render->depth = depth;
      for (int i = 0; i < color->width * color->height; i++) {
        color->pixels[i] = backgroundColor;
        ((float*)depth->pixels)[i] = float.MaxValue;
      }
    }

    public static void softwareRenderSetCamera(SoftwareRender* render, int viewType, double x, double y, double z, double rotX, double rotY, double rotZ) {
      render->viewType = viewType;
      double[] pose = { x, y, z, rotX, rotY, rotZ };
      for (int i = 0; i < 6; i++) {
        render->camera[i] = pose[i];
      }
    }

    public static void softwareRenderSetStage(SoftwareRender* render, float* translation, float* scaling, float* orientation) {
      render->translation = translation;
      render->scaling = scaling;
      render->orientation = orientation;
    }

    /// <summary>
    /// The sky fills the upper half of the color bitmap, the terrain the lower half.
    /// </summary>
    public static void environmentManagerRender(EnvironmentManager* manager, SoftwareRender* render, bool sky, bool terrain) {
      PGBitmap* color = render->color;
      for (int i = 0; i < color->width * color->height; i++) {
        bool upper = i / color->width < color->height / 2;
        if (upper ? sky : terrain) {
          color->pixels[i] = upper ? manager->skyColor : manager->terrainColor;
        }
      }
    }

    /// <summary>
    /// Maps the line onto the view type's plane (Front: x, y; Left: z, y; Top: x, z) at one pixel
    /// a unit, centred on the camera position, with no depth test.
    /// </summary>
    public static void softwareRenderDrawLine2D(SoftwareRender* render, float* from, float* to, uint color) {
      DrawLine(render, from, to, color, false);
    }

    /// <summary>
    /// Projects the line through a pinhole camera at the camera position, turned by its rotation,
    /// looking along -z with a field of view of 60 degrees, depth-tested against the depth bitmap.
    /// A line with an end less than one unit in front of the camera is left out.
    /// </summary>
    public static void softwareRenderDrawLine3D(SoftwareRender* render, float* from, float* to, uint color) {
      DrawLine(render, from, to, color, true);
    }

    // Puts both ends through the stage and onto the screen, then sets the pixels between them.
    static void DrawLine(SoftwareRender* render, float* from, float* to, uint color, bool threeD) {
      PGBitmap* target = render->color;
      float* depth = (float*)render->depth->pixels;
      double* a = stackalloc double[6];
      double* b = a + 3;
      for (double* p = a; p <= b; p += 3) {
        ThroughStage(render, p == a ? from : to, p);
        for (int i = 0; i < 3; i++) {
          p[i] -= render->camera[i];
        }
        if (threeD) {
          // Into the camera's frame: the camera is turned about y, then x, then z.
          Turn(&p[0], &p[2], -render->camera[4]);
          Turn(&p[2], &p[1], -render->camera[3]);
          Turn(&p[1], &p[0], -render->camera[5]);
          double distance = -p[2];
          if (distance < 1.0) {
            return;
          }
          double focal = target->height / 2 / Math.Tan(Math.PI / 6);
          p[0] *= focal / distance;
          p[1] *= focal / distance;
          p[2] = distance;
        } else if (render->viewType == 2 || render->viewType == 3) {
          // The Left view shows z, y; the Top view x, z.
          double u = render->viewType == 2 ? p[2] : p[0];
          p[1] = render->viewType == 2 ? p[1] : -p[2];
          p[0] = u;
        }
        p[0] = target->width / 2 + p[0];
        p[1] = target->height / 2 - p[1];
      }
      int steps = (int)Math.Ceiling(Math.Max(Math.Abs(b[0] - a[0]), Math.Abs(b[1] - a[1])));
      for (int step = 0; step <= steps; step++) {
        double t = steps == 0 ? 0 : (double)step / steps;
        int x = (int)Math.Round(a[0] + (b[0] - a[0]) * t);
        int y = (int)Math.Round(a[1] + (b[1] - a[1]) * t);
        int at = y * target->width + x;
        if (x < 0 || y < 0 || x >= target->width || y >= target->height) {
          continue;
        }
        if (threeD) {
          float distance = (float)(a[2] + (b[2] - a[2]) * t);
          if (distance > depth[at]) {
            continue;
          }
          depth[at] = distance;
        }
        target->pixels[at] = color;
      }
    }

    // Scales, pans (about y), tilts (about x) and translates the point by the stage.
    static void ThroughStage(SoftwareRender* render, float* point, double* result) {
      for (int i = 0; i < 3; i++) {
        result[i] = point[i] * render->scaling[i];
      }
      Turn(&result[0], &result[2], render->orientation[0]);
      Turn(&result[2], &result[1], render->orientation[1]);
      for (int i = 0; i < 3; i++) {
        result[i] += render->translation[i];
      }
    }

    // Turns the pair a, b by the angle in degrees.
    static void Turn(double* a, double* b, double degrees) {
      double angle = degrees * Math.PI / 180.0;
      double turnedA = *a * Math.Cos(angle) + *b * Math.Sin(angle);
      *b = *b * Math.Cos(angle) - *a * Math.Sin(angle);
      *a = turnedA;
    }
  }
}
