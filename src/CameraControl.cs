/*
 * Locks the cursor and turns mouse movement into a local pitch clamped to −10 to 30 degrees and a
 * yaw clamped to −40 to 40 degrees, so the view stays inside a fixed cone.
 */
using UnityEngine;

public class CameraControl : MonoBehaviour
{
    public float mouseSensitivity = 100f;

    private float xRotation = 0f;
    private float yRotation = 0f;

    void Start()
    {
        Cursor.lockState = CursorLockMode.Locked;
    }

    void Update()
    {
        float mouseX = Input.GetAxis("Mouse X") * mouseSensitivity * Time.deltaTime;
        float mouseY = Input.GetAxis("Mouse Y") * mouseSensitivity * Time.deltaTime;

        xRotation -= mouseY;
        xRotation = Mathf.Clamp(xRotation, -10f, 30f);

        yRotation += mouseX;
        yRotation = Mathf.Clamp(yRotation, -40f, 40f);

        transform.localRotation = Quaternion.Euler(xRotation, yRotation, 0f);
    }
}
