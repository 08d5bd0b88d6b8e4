/*
 * A WinForms control that shows frames drawn by a native software renderer through ManagedWrapper
 * calls. Once its handle exists it creates a window, color and depth bitmaps and a GDI surface for
 * the color bitmap. The host then supplies the renderer and an optional environment manager by
 * pointer, and sets the camera, stage and display flags. Each paint begins a frame with those
 * settings, lets the environment and the Paint handlers draw, then flips the surface. The drawing
 * helpers turn position markers and box corners into line segments for the 2D or 3D line routine.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using unmanaged;

namespace VsdPosViewport
{
    /// <summary>
    /// OnPaint passes this to the renderer as an int, so member order fixes the numbers sent: None
    /// 0, Front 1, Left 2, Top 3, Perspective 4.
    /// </summary>
    public enum VIEWPORT_TYPE {
        VIEWT_None,
        VIEWT_Front,
        VIEWT_Left,
        VIEWT_Top,
        VIEWT_Perspective
    };

    /// <summary>
    /// Also sent as an int, to softwareRenderBeginFrame: None 0, Flat 1, Gouraud 2.
    /// </summary>
    public enum SHADING_TYPE {
        SHADE_None,
        SHADE_Flat,
        SHADE_Gouraud
    };

    public partial class VsdPosViewportControl : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.Container components = null;

  /// <summary>
  /// Public so the host can move the camera directly; OnPaint reads it afresh, so changes show at
  /// the next paint.
  /// </summary>
  public Viewport viewport;
  
  unsafe PyroGear_Fireworks.Positions.SiteLibrary* library;
	unsafe PyroGear_Framework.Hardware.GDISurface* surface;
	unsafe PyroGear_Framework.Hardware.Window* window;
  unsafe PyroGear_Framework.Graphics.Bitmap* colorBitmap;
  unsafe PyroGear_Framework.Graphics.Bitmap* depthBitmap;
  /// <summary>
  /// Comes from the host through SetRenderer; while it is null, OnPaint skips frame setup and only
  /// flips the surface.
  /// </summary>
  unsafe PyroGear_Framework.Graphics.SoftwareRender* render;
  unsafe PyroGear_Fireworks.EnvironmentEngine.EnvironmentManager* envManager;
  unsafe PyroGear_Framework.Graphics.Font* font;

  /// <summary>
  /// Set only in OnHandleCreated, after window, bitmaps and surface exist; it gates the native
  /// calls in OnPaint and ShowBuffer.
  /// </summary>
  bool initialized;
  /// <summary>
  /// These buffers live in unmanaged memory, which the garbage collector does not move, so their
  /// pointers can go straight to softwareRenderSetStage.
  /// </summary>
  unsafe float* translation;
  unsafe float* scaling;
  unsafe float* orientation;

  bool filtering;
  bool wireframe;
  bool showSky;
  bool showTerrain;
  uint wireframeColor;
  uint backgroundColor;
  SHADING_TYPE shadingMode;

    /// <summary>
    /// Sets up managed state only; the native window and bitmaps wait for OnHandleCreated because
    /// createWindow needs the handle.
    /// </summary>
    public unsafe VsdPosViewportControl()
    {
        // This call is required by the Windows.Forms Designer.
        InitializeComponent();

        library = null;
        surface = null;
        window = null;
        colorBitmap = null;
        depthBitmap = null;
    	viewport = new Viewport();
		  viewport.Reset();
		  viewport.SetType(VIEWPORT_TYPE.VIEWT_None);

    	initialized = false;
      render = null;
      envManager = null;
      shadingMode = SHADING_TYPE.SHADE_Gouraud;
      
      translation = (float*)Marshal.AllocHGlobal(3 * sizeof(float)).ToPointer();
      translation[0] = 0.0f;
      translation[1] = 0.0f;
      translation[2] = 0.0f;
      // Scaling starts at one on every axis, so the stage keeps its size until the caller sets it.
      scaling = (float*)Marshal.AllocHGlobal(3 * sizeof(float)).ToPointer();
      scaling[0] = 1.0f;
      scaling[1] = 1.0f;
      scaling[2] = 1.0f;
      orientation = (float*)Marshal.AllocHGlobal(2 * sizeof(float)).ToPointer();
      orientation[0] = 0.0f;
      orientation[1] = 0.0f;

    	font = null;
    }

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.Name = "VsdPosViewportControl";
			this.Size = new System.Drawing.Size(400, 400);
		}

    /// <summary>
    /// Creates the window, the color and depth bitmaps at the control's size and the surface.
    /// </summary>
    protected override unsafe void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      window = ManagedWrapper.createWindow(Handle);
      // Both bitmaps take Width and Height as they are when the handle is created, 400 by 400 at
      // the designer size.
      colorBitmap = ManagedWrapper.createBitmap(Width, Height);
      depthBitmap = ManagedWrapper.createBitmap(Width, Height);
      // The surface ties the window to the color bitmap, so each flip presents what the renderer
      // drew into colorBitmap.
      surface = ManagedWrapper.createGDISurface(window, colorBitmap);
      // Set last, so a paint arriving earlier makes no native calls.
      initialized = true;
    }

    /// <summary>
    /// One frame: the renderer takes the bitmaps, settings, camera and stage, the environment is
    /// drawn, the host draws in the Paint event and the buffer is shown.
    /// </summary>
    protected override unsafe void OnPaint(PaintEventArgs e) {
      if (initialized && render != null) {
        // BeginFrame takes the target bitmaps and settings first; camera and stage are then set
        // before anything is drawn.
        ManagedWrapper.softwareRenderBeginFrame(render, colorBitmap, depthBitmap, backgroundColor, filtering, wireframe, wireframeColor, (int)shadingMode);
        ManagedWrapper.softwareRenderSetCamera(render, (int)viewport.GetType(), viewport.GetXPosition(), viewport.GetYPosition(), viewport.GetZPosition(), viewport.GetXRotation(), viewport.GetYRotation(), viewport.GetZRotation());
        ManagedWrapper.softwareRenderSetStage(render, translation, scaling, orientation);
        if (envManager != null) {
          ManagedWrapper.environmentManagerRender(envManager, render, showSky, showTerrain);
        }
      }
      // The Paint event is raised here, after the frame is set up, so handlers can call the Draw
      // methods into this frame; ShowBuffer follows so their lines appear. Without a renderer the
      // flip still shows whatever colorBitmap holds.
      base.OnPaint(e);
      ShowBuffer();
    }

    public unsafe void* GetColorBitmap() {
			return colorBitmap;
    }

    public unsafe void* GetDepthBitmap() {
			return depthBitmap;
    }

    /// <summary>
    /// Only stores and casts the pointer; it takes effect at the next paint.
    /// </summary>
    public unsafe void SetRenderer(void* _render) {
      render = (PyroGear_Framework.Graphics.SoftwareRender*) _render;
    }

    public unsafe void SetEnvironmentManager(void* _envManager) {
      envManager = (PyroGear_Fireworks.EnvironmentEngine.EnvironmentManager*) _envManager;
    }

    /// <summary>
    /// The stage setters write into the unmanaged buffers in place, so the pointers given to the
    /// renderer stay the same.
    /// </summary>
    public unsafe void SetStageTranslation(float x, float y, float z) {
      translation[0] = x;
      translation[1] = y;
      translation[2] = z;
    }

    public unsafe void SetStageScaling(float x, float y, float z) {
      scaling[0] = x;
      scaling[1] = y;
      scaling[2] = z;
    }

    public unsafe void SetStageOrientation(float pan, float tilt) {
      orientation[0] = pan;
      orientation[1] = tilt;
    }

 		/// <summary>
 		/// Presents the color bitmap at offset 0, 0 of the window.
 		/// </summary>
 		public unsafe void ShowBuffer() {
      if (initialized) {
	      ManagedWrapper.gdiSurfaceFlip(window, surface, 0, 0);
      }
    }

    public bool IsInitialized() {
      return initialized;
    }

    public void SetFiltering(bool flag) {
      filtering = flag;
    }

    public void SetWireframe(bool flag, uint color) {
      wireframe = flag;
      wireframeColor = color;
    }

    public void SetSkyFlag(bool flag) {
      showSky = flag;
    }

    public void SetTerrainFlag(bool flag) {
      showTerrain = flag;
    }


    public void SetBackgroundColor(uint color) {
      backgroundColor = color;
    }

    public void SetShadingMode(SHADING_TYPE mode) {
      shadingMode = mode;
    }
    /// <summary>
    /// Scale 1, so each arm is vectorLength long.
    /// </summary>
    public unsafe void DrawPosition3D(void* position, int color1, int color2, int color3, int color4, int colorPositionTag, float vectorLength) {
      DrawPosition3D(position, color1, color2, color3, color4, colorPositionTag, vectorLength, 1.0f);
    }

    public unsafe void DrawPosition2D(void* position, int color1, int color2, int color3, int color4, int colorPositionTag, float vectorLength) {
      DrawPosition2D(position, color1, color2, color3, color4, colorPositionTag, vectorLength, 1.0f);
    }

    /// <summary>
    /// Draws five lines, vectorLength x scale long, from the location of three floats: +x in
    /// color1, +z in color2, -x in color3, -z in color4 and the tag, up, in colorPositionTag.
    /// </summary>
    public unsafe void DrawPosition3D(void* position, int color1, int color2, int color3, int color4, int colorPositionTag, float vectorLength, float scale) {
      DrawPosition((float*)position, color1, color2, color3, color4, colorPositionTag, vectorLength * scale, true);
    }

    /// <summary>
    /// The same as DrawPosition3D, through the 2D line routine.
    /// </summary>
    public unsafe void DrawPosition2D(void* position, int color1, int color2, int color3, int color4, int colorPositionTag, float vectorLength, float scale) {
      DrawPosition((float*)position, color1, color2, color3, color4, colorPositionTag, vectorLength * scale, false);
    }

    /// <summary>
    /// location is read as x, y, z floats and each end is location plus the arm's offset. For
    /// example, location (2, 0, 5) and length 3 give ends (5,0,5), (2,0,8), (-1,0,5), (2,0,2) and
    /// (2,3,5).
    /// </summary>
    unsafe void DrawPosition(float* location, int color1, int color2, int color3, int color4, int colorPositionTag, float length, bool threeD) {
      // The x, y and z of each arm, in the order of the colors.
      float* arms = stackalloc float[] { length, 0.0f, 0.0f,  0.0f, 0.0f, length,  -length, 0.0f, 0.0f,  0.0f, 0.0f, -length,  0.0f, length, 0.0f };
      int* colors = stackalloc int[] { color1, color2, color3, color4, colorPositionTag };
      float* end = stackalloc float[3];
      for (int arm = 0; arm < 5; arm++) {
        for (int i = 0; i < 3; i++) {
          end[i] = location[i] + arms[arm * 3 + i];
        }
        DrawLine(location, end, (uint)colors[arm], threeD);
      }
    }

    /// <summary>
    /// vertices holds eight corners of three floats, 12 bytes apart, so offset 12k is corner k.
    /// Corners 0 to 3 form one ring and 4 to 7 the other, and k joins k+4. Each call passes a
    /// corner with its three neighbours, and fraction 0.1 draws only the tenth of each edge next to
    /// a corner.
    /// </summary>
    public unsafe void DrawBoundingBox2D(void* vertices, uint color) {
      DrawBoundingBoxEdge2D((float*)vertices, (float*)((byte*)vertices + 12), (float*)((byte*)vertices + 36), (float*) ((byte*)vertices + 48), 0.1f, color);
      DrawBoundingBoxEdge2D((float*)((byte*)vertices + 12), (float*)vertices, (float*)((byte*)vertices + 24), (float*)((byte*)vertices + 60), 0.1f, color);
      DrawBoundingBoxEdge2D((float*)((byte*)vertices + 24), (float*)((byte*)vertices + 12), (float*)((byte*)vertices + 36), (float*)((byte*)vertices + 72), 0.1f, color);
      DrawBoundingBoxEdge2D((float*)((byte*)vertices + 36), (float*)vertices, (float*)((byte*)vertices + 24), (float*)((byte*)vertices + 84), 0.1f, color);
      DrawBoundingBoxEdge2D((float*)((byte*)vertices + 48), (float*)((byte*)vertices + 60), (float*)((byte*)vertices + 84), (float*)vertices, 0.1f, color);
      DrawBoundingBoxEdge2D((float*)((byte*)vertices + 60), (float*)((byte*)vertices + 48), (float*)((byte*)vertices + 72), (float*)((byte*)vertices + 12), 0.1f, color);
      DrawBoundingBoxEdge2D((float*)((byte*)vertices + 72), (float*)((byte*)vertices + 60), (float*)((byte*)vertices + 84), (float*)((byte*)vertices + 24), 0.1f, color);
      DrawBoundingBoxEdge2D((float*)((byte*)vertices + 84), (float*)((byte*)vertices + 48), (float*)((byte*)vertices + 72), (float*)((byte*)vertices + 36), 0.1f, color);
    }

    /// <summary>
    /// Same corner layout and neighbour lists as DrawBoundingBox2D.
    /// </summary>
    public unsafe void DrawBoundingBox3D(void* vertices, uint color) {
      DrawBoundingBoxEdge3D((float*)vertices, (float*)((byte*)vertices + 12), (float*)((byte*)vertices + 36), (float*) ((byte*)vertices + 48), 0.1f, color);
      DrawBoundingBoxEdge3D((float*)((byte*)vertices + 12), (float*)vertices, (float*)((byte*)vertices + 24), (float*)((byte*)vertices + 60), 0.1f, color);
      DrawBoundingBoxEdge3D((float*)((byte*)vertices + 24), (float*)((byte*)vertices + 12), (float*)((byte*)vertices + 36), (float*)((byte*)vertices + 72), 0.1f, color);
      DrawBoundingBoxEdge3D((float*)((byte*)vertices + 36), (float*)vertices, (float*)((byte*)vertices + 24), (float*)((byte*)vertices + 84), 0.1f, color);
      DrawBoundingBoxEdge3D((float*)((byte*)vertices + 48), (float*)((byte*)vertices + 60), (float*)((byte*)vertices + 84), (float*)vertices, 0.1f, color);
      DrawBoundingBoxEdge3D((float*)((byte*)vertices + 60), (float*)((byte*)vertices + 48), (float*)((byte*)vertices + 72), (float*)((byte*)vertices + 12), 0.1f, color);
      DrawBoundingBoxEdge3D((float*)((byte*)vertices + 72), (float*)((byte*)vertices + 60), (float*)((byte*)vertices + 84), (float*)((byte*)vertices + 24), 0.1f, color);
      DrawBoundingBoxEdge3D((float*)((byte*)vertices + 84), (float*)((byte*)vertices + 48), (float*)((byte*)vertices + 72), (float*)((byte*)vertices + 36), 0.1f, color);
    }

    /// <summary>
    /// Draws fraction of each edge from the corner toward a, b and c, through the 2D line routine.
    /// </summary>
    public unsafe void DrawBoundingBoxEdge2D(float* corner, float* a, float* b, float* c, float fraction, uint color) {
      DrawBoundingBoxEdge(corner, a, b, c, fraction, color, false);
    }

    /// <summary>
    /// The same as DrawBoundingBoxEdge2D, through the 3D line routine.
    /// </summary>
    public unsafe void DrawBoundingBoxEdge3D(float* corner, float* a, float* b, float* c, float fraction, uint color) {
      DrawBoundingBoxEdge(corner, a, b, c, fraction, color, true);
    }

    /// <summary>
    /// end = corner + fraction × (neighbour − corner); for example, corner (0,0,0), neighbour
    /// (10,0,0) and fraction 0.1 give end (1,0,0). One end buffer is reused for all three lines.
    /// </summary>
    unsafe void DrawBoundingBoxEdge(float* corner, float* a, float* b, float* c, float fraction, uint color, bool threeD) {
      float** neighbours = stackalloc float*[3];
      neighbours[0] = a;
      neighbours[1] = b;
      neighbours[2] = c;
      float* end = stackalloc float[3];
      for (int n = 0; n < 3; n++) {
        for (int i = 0; i < 3; i++) {
          end[i] = corner[i] + fraction * (neighbours[n][i] - corner[i]);
        }
        DrawLine(corner, end, color, threeD);
      }
    }

    /// <summary>
    /// Passes the current renderer pointer as it is, so calls belong between BeginFrame in OnPaint
    /// and the flip, such as from a Paint handler.
    /// </summary>
    unsafe void DrawLine(float* from, float* to, uint color, bool threeD) {
      if (threeD) {
        ManagedWrapper.softwareRenderDrawLine3D(render, from, to, color);
      } else {
        ManagedWrapper.softwareRenderDrawLine2D(render, from, to, color);
      }
    }

    /// <summary>
    /// Copies the string into a zero-terminated UTF-16 buffer in unmanaged memory, then has
    /// createString build a string object in a separately allocated block. If createString throws,
    /// the finally block frees that block before the exception continues. An empty string gives a
    /// buffer holding only the terminator.
    /// </summary>
    unsafe void* ToPGString(String str) {
      char* temp = (char*)Marshal.AllocHGlobal((str.Length + 1) * sizeof(char)).ToPointer();
      for (int i = 0; i < str.Length; i++) {
        temp[i] = str[i];
      }
      temp[str.Length] = '\0';
      PyroGear_Framework.Collections.String* pgStr = (PyroGear_Framework.Collections.String*)Marshal.AllocHGlobal(8).ToPointer();
      PyroGear_Framework.Collections.String* result;
      bool created = false;
      try {
        if (pgStr != null) {
          result = ManagedWrapper.createString(pgStr, temp);
        } else {
          result = null;
        }
        created = true;
      } finally {
        if (!created) {
          Marshal.FreeHGlobal((IntPtr)pgStr);
        }
      }
      return result;
    }

    /// <summary>
    /// Counts code units up to the terminator, allocates that many bytes plus one, and copies each
    /// unit cast to sbyte, keeping its low 8 bits; 'A' (65) stays 65. An empty input yields a
    /// single zero byte.
    /// </summary>
    unsafe void* WideToChar(char* str) {
      int length = 0;
      while (str[length] != 0) {
        length++;
      }

      sbyte* temp = (sbyte*)Marshal.AllocHGlobal(length + 1).ToPointer();
      ushort curChar;
      int i = 0;
      curChar = str[i];
      while (curChar != 0) {
        temp[i] = (sbyte)curChar;
        i++;
        curChar = str[i];
      }
      temp[i] = (sbyte)'\0';

      return temp;
    }
  }
}
