/*
 * Holds one camera: a position and a rotation, each as x, y and z doubles, plus a VIEWPORT_TYPE.
 * The control reads every value through the getters when it hands the camera to the renderer at
 * each paint.
 */
namespace VsdPosViewport
{
public class Viewport {

  public Viewport()
  {
    cameraPos = new double[3];
    cameraRot = new double[3];
    type = VIEWPORT_TYPE.VIEWT_None;
  }

  /// <summary>
  /// Zeroes position and rotation but keeps the type; the constructor starts the type at
  /// VIEWT_None.
  /// </summary>
  public void Reset()
	{
    cameraPos[0] = 0.0;
    cameraPos[1] = 0.0;
    cameraPos[2] = 0.0;
    
    cameraRot[0] = 0.0;
    cameraRot[1] = 0.0;
    cameraRot[2] = 0.0;
	}
	
  public void SetType(VIEWPORT_TYPE _type)
	{
    type = _type;
	}

  public VIEWPORT_TYPE GetType()
	{
    return type;
	}

	public void SetPosition(double x, double y, double z)
	{
    cameraPos[0] = x;
    cameraPos[1] = y;
    cameraPos[2] = z;
	}

	public void SetRotation(double x, double y, double z)
	{
    cameraRot[0] = x;
    cameraRot[1] = y;
    cameraRot[2] = z;
	}

  public double GetXPosition()
	{
    return cameraPos[0];
	}

  public double GetYPosition()
	{
    return cameraPos[1];
	}

	public double GetZPosition()
	{
    return cameraPos[2];
	}

  public double GetXRotation()
	{
    return cameraRot[0];
	}

	public double GetYRotation()
	{
    return cameraRot[1];
	}

  public double GetZRotation()
	{
    return cameraRot[2];
	}
	
	/// <summary>
	/// Index 0, 1 and 2 hold x, y and z; the arrays are made once, so the setters overwrite them in
	/// place.
	/// </summary>
	double[] cameraPos;
	double[] cameraRot;
	VIEWPORT_TYPE type;
}

}
