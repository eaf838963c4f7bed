/*
 * Tilts a door about its local Z axis by openAngle after Open is called. Open also reveals the
 * exit object, which Start hides.
 */
using UnityEngine;

public class GoalDoorScript : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] private GameObject exitObject; // 出現させるオブジェクト（ゴール本体）
    [SerializeField] private float openSpeed = 0.5f; // アニメーションの速度
    [SerializeField] private float openAngle = -90f; // Z軸に沿って倒す時の角度

    private bool isOpen = false;
    private Quaternion closedRotation;
    private Quaternion openRotation;
    private float timer = 0f;

    void Start()
    {
        // 初期角度を記憶
        closedRotation = transform.localRotation;
        
        // Multiplying on the right applies the tilt in the door's own local frame, whatever its
        // starting rotation.
        openRotation = closedRotation * Quaternion.Euler(0, 0, openAngle);
        if (exitObject != null) exitObject.SetActive(false); // ゴール本体オブジェクトを非表示
    }

    public void Open()
    {
        if (!isOpen)
        {
            isOpen = true;
            if (exitObject != null) exitObject.SetActive(true); // ゴール本体表示
            Debug.Log("The portal has appeared!");
        }
    }

    void Update()
    {
        // 開いたら閉じた角度から開いた角度まで回転する
        if (isOpen && timer < 1f)
        {
            // timer is the Slerp fraction. At openSpeed 0.5 it reaches 1 after two seconds, and
            // Slerp clamps any overshoot onto the open rotation.
            timer += Time.deltaTime * openSpeed;
            transform.localRotation = Quaternion.Slerp(closedRotation, openRotation, timer);
        }
    }
}
