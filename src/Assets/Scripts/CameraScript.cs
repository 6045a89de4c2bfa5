/*
 * Places the orthographic main camera over the grid and moves it in response to button calls,
 * keyboard axes and the scroll wheel. It can also track the agent held in CoroutineManager.agent.
 */
using UnityEngine;

public class CameraScript : MonoBehaviour
{
    bool followPlayer = false;
    private Vector3 lastPosition;
    private bool lastPositionIsSaved = false;

    // Start is called before the first frame update
    void Start()
    {
        // Centres the camera on the grid. For sizeX 10 and sizeY 8 it sits at (5.5, 4, -9.5) with
        // orthographic size 4, a half-height, so the view spans the grid's 8 rows.
        transform.position = new Vector3(DataMenu.sizeX / 2 + 0.5f, DataMenu.sizeY / 2, -9.5f);
        Camera.main.orthographicSize = DataMenu.sizeY / 2;
    }

    public void ToggleFollow()
    {
        followPlayer = !followPlayer;
    }

    public void ZoomIn()
    {
        if (Camera.main.orthographicSize > 0)
            Camera.main.orthographicSize--;
    }

    public void ZoomOut()
    {
        if (Camera.main.orthographicSize > 0)
            Camera.main.orthographicSize++;
    }

    /// <summary>
    /// 0 moves up, 1 down, 2 right and 3 left, by one unit each; any other value does nothing.
    /// </summary>
    public void MoveCamera(int dir)
    {
        switch (dir)
        {
            case 0:
                transform.position += Vector3.up;
                break;

            case 1:
                transform.position += Vector3.down;
                break;

            case 2:
                transform.position += Vector3.right;
                break;

            case 3:
                transform.position += Vector3.left;
                break;

            default:
                break;
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (followPlayer && CoroutineManager.agent != null)
        {
            // The position is saved once when following starts and restored once it stops, so the
            // view returns to where it was before following.
            if (!lastPositionIsSaved)
            {
                lastPositionIsSaved = true;
                lastPosition = transform.position;
            }
            transform.position = new Vector3(CoroutineManager.agent.transform.position.x, CoroutineManager.agent.transform.position.y, transform.position.z);
        }
        else
        {
            if (lastPositionIsSaved)
            {
                lastPositionIsSaved = false;
                transform.position = lastPosition;
            }
        }

        // Scrolling up shrinks the size, which zooms in; once the size reaches zero or below, the
        // next frame resets it to 1.
        if (Camera.main.orthographicSize > 0)
            Camera.main.orthographicSize += Input.GetAxisRaw("Mouse ScrollWheel") * 10 * -1;
        else
            Camera.main.orthographicSize = 1;

        // The Horizontal and Vertical axes pan at 10 units per second.
        transform.position += new Vector3(Input.GetAxisRaw("Horizontal") * 10 * Time.deltaTime, Input.GetAxisRaw("Vertical") * 10 * Time.deltaTime);
    }
}
