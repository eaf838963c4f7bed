/*
 * Orbits the camera around the target on a sphere set by distance, azimuthal angle and polar
 * angle. These are recomputed each LateUpdate from right-stick, mouse-wheel and two-finger pinch
 * input. When the horizontal stick is idle and the target moves faster than moveThreshold, the
 * azimuth eases toward the spot behind it. The look-at height stays at the target's Start height,
 * and nothing updates while settings are open or time is stopped.
 */
using UnityEngine;

public class FollowingCamera : MonoBehaviour
{
    public GameObject target;
    public Vector3 offset;

    [SerializeField] private float distance = 6.0f;
    [SerializeField] private float azimuthalAngle = 0.0f;
    [SerializeField] private float polarAngle = 30f;
    [SerializeField] private float minDistance = 2.0f;
    [SerializeField] private float maxDistance = 15f;

    [Header("Sensitivity")]
    [SerializeField] private float rotateSensitivity = 40f;
    [SerializeField] private float zoomSensitivity = 4f; 
    [SerializeField] private float scrollSensitivity = 5f; // マウスホイール
    [SerializeField] private float pinchSensitivity = 0.05f; // スマホピンチ

    [Header("Input Settings")]
    [SerializeField] private string stickXAxis = "RightStickX"; // ProjectSettingsの名前に合わせて調整
    [SerializeField] private string stickYAxis = "RightStickY";
    [SerializeField] private float deadZone = 0.1f;

    [Header("Auto Focus Settings")]
    [SerializeField] private float autoRotationSpeed = 1.5f; // プレイヤー背面へ戻る速さ
    [SerializeField] private float moveThreshold = 1.0f;     // プレイヤーが動いていると判定する最低速度

    /// <summary>
    /// Captured only in Start, so vertical moves such as jumps do not shift the camera. It stays 0
    /// if target was unset then.
    /// </summary>
    private float fixedTargetY; // 追従対象のY座標を固定するための変数

    void Start()
    {
        if (target != null)
        {
            fixedTargetY = target.transform.position.y;
        }
    }

    void LateUpdate()
    {
        if (target == null) return;

        // オーガメニュー表示中は操作をオフ
        MazeAppScript app = Object.FindObjectOfType<MazeAppScript>();
        // Returning here also drops that frame's input, so the camera holds its pose.
        if ((app != null && (app.IsSettingOpen() || Time.timeScale == 0f))) return;

        // ゲームパッドの右スティック入力を取得
        float stickX = Input.GetAxis(stickXAxis); // X入力 -> 横回転
        float stickY = Input.GetAxis(stickYAxis); // Y入力 -> 距離

        // 閾値以下なら反応させないためにデッドゾーン処理
        if (Mathf.Abs(stickX) < deadZone) stickX = 0f;
        if (Mathf.Abs(stickY) < deadZone) stickY = 0f;

        // 横回転の入力がない場合、かつプレイヤーが移動中なら、カメラを自動で背面へ移動させる
        if (stickX ==0)
        {
            Rigidbody rb = target.GetComponent<Rigidbody>();
            if (rb != null)
            {
                Vector3 targetVelocityXZ = new Vector3(rb.linearVelocity.x, 0, rb.linearVelocity.z);

                if (targetVelocityXZ.magnitude > moveThreshold)
                {
                    float targetYaw = target.transform.eulerAngles.y;
                    
                    //プレイヤーの背面へ戻る
                    float endAzimuthal = 270f - targetYaw;
                    endAzimuthal = Mathf.Repeat(endAzimuthal, 360f);

                    // LerpAngle crosses the 0/360 wrap by the short way. It moves
                    // unscaledDeltaTime × 1.5 of the gap each frame, so the swing slows as it
                    // nears the target angle.
                    azimuthalAngle = Mathf.LerpAngle(azimuthalAngle, endAzimuthal, Time.unscaledDeltaTime * autoRotationSpeed);
                }
            }
        }

        // --- 入力から各演算値を計算 ---
        float deltaAzimuthal = stickX * rotateSensitivity * Time.unscaledDeltaTime;
        float deltaDistStick = stickY * zoomSensitivity * Time.unscaledDeltaTime;

        // スクロールホイール (Y軸スクロールが上方向で正の値を返すため、反転する)
        float deltaDistScroll = -Input.GetAxis("Mouse ScrollWheel") * scrollSensitivity;
        
        // ピンチ操作の計算
        float deltaDistPinch = 0f;
        if (Input.touchCount == 2)
        {
            Touch touchZero = Input.GetTouch(0);
            Touch touchOne = Input.GetTouch(1);

            Vector2 touchZeroPrevPos = touchZero.position - touchZero.deltaPosition;
            Vector2 touchOnePrevPos = touchOne.position - touchOne.deltaPosition;

            float prevTouchDeltaMag = (touchZeroPrevPos - touchOnePrevPos).magnitude;
            float touchDeltaMag = (touchZero.position - touchOne.position).magnitude;

            // Fingers moving apart shrink the distance. Spreading 100 pixels gives (prev − now) ×
            // 0.05 = −5 units.
            deltaDistPinch = (prevTouchDeltaMag - touchDeltaMag) * pinchSensitivity;
        }

        // --- 変数への反映 ---
        azimuthalAngle -= deltaAzimuthal;
        azimuthalAngle = Mathf.Repeat(azimuthalAngle, 360f);

        distance += deltaDistStick + deltaDistScroll + deltaDistPinch;
        // Stick, wheel and pinch changes are summed before clamping to the 2–15 range.
        distance = Mathf.Clamp(distance, minDistance, maxDistance);

        // 追従対象のY座標を固定して上下の移動量を無くす
        Vector3 lookAtPos = new Vector3(target.transform.position.x, fixedTargetY, target.transform.position.z) + offset;

        updatePosition(lookAtPos);

        // 常に中心を見る
        transform.LookAt(lookAtPos);
    }

    private void updatePosition(Vector3 lookAtPos)
    {
        // polarAngle is measured from straight up. With distance 6 and 30°, the camera sits 6 ×
        // cos 30° ≈ 5.2 above the look point and 3 out horizontally, with azimuth 0 along +X.
        float azimuthalRad = azimuthalAngle * Mathf.Deg2Rad;
        float polarRad = polarAngle * Mathf.Deg2Rad;

        transform.position = new Vector3(
        lookAtPos.x + distance * Mathf.Sin(polarRad) * Mathf.Cos(azimuthalRad),
        lookAtPos.y + distance * Mathf.Cos(polarRad),
        lookAtPos.z + distance * Mathf.Sin(polarRad) * Mathf.Sin(azimuthalRad)
        );
    }
}
