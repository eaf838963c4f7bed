/*
 * Drives the player body from keyboard, gamepad, mouse and touch input, and reacts to enemies,
 * items and the goal. Update reads the input into virtualH and virtualV, handles jumps and eases
 * the squash-and-stretch scale. FixedUpdate then reads those two fields to turn the body toward
 * the camera-relative direction, push it in timed hops, add extra gravity and cap horizontal
 * speed. Collision and trigger callbacks report stomps, damage, pickups and goal attempts to the
 * scene's MazeAppScript, which is looked up on every call. While that app reports its settings
 * panel open or the game ended, input is cleared and horizontal motion is stopped.
 */
using UnityEngine;

public class PiyoKoroScript1 : MonoBehaviour
{
    // --- Inspectorで調整可能なパラメータ ---
    [Header("Movement")]
    [SerializeField] private float speed = 20f;
    [SerializeField] private float turnSpeed = 10f;
    /// <summary>
    /// FixedUpdate adds Physics.gravity times (gravityMultiplier - 1) as an acceleration, so 3
    /// gives three times normal gravity in total and 1 adds nothing.
    /// </summary>
    [SerializeField] private float gravityMultiplier = 3f;

    [Header("Squash & Stretch")]
    private Vector3 targetScale = Vector3.one;
    public float jumpForce = 5f;
    /// <summary>
    /// Seconds of grounded, steering FixedUpdate steps between hop impulses; hopTimer is also set
    /// to this value when airborne or idle so the next grounded step hops at once.
    /// </summary>
    private float hopInterval = 0.25f;

    /// <summary>
    /// Counted down in Update; side hits only deal damage while it is at or below zero. A stomp
    /// sets 0.1 and a hit sets 1.0.
    /// </summary>
    private float invincibleTimer = 0f; // 敵を踏んだ後の無敵時間

    [Header("Sound Settings")]
    public AudioSource seSource;          // SE再生用のAudioSource
    public AudioClip seDamage;            // ダメージ時のSE
    public AudioClip seRecovery;          // 回復時のSE
    [Range(0f, 1f)] public float volDamage = 0.8f;   // ダメージ時の音量
    [Range(0f, 1f)] public float volRecovery = 0.8f; // 回復時の音量

    // --- 内部変数 ---
    private Rigidbody rb;
    private Transform camTransform;
    
    /// <summary>
    /// Applied at the end of FixedUpdate to the XZ speed only; vertical speed is never capped here.
    /// </summary>
    [SerializeField] private float maxSpeed = 12f; // プレイヤーの最高速度を制限
    private float hopTimer = 0f;                   // ぴょこぴょこの制御用

    [Header("Touch & Mouse Input")]
    [SerializeField] private float dragThreshold = 100f; // マウス/スワイプでの最大操作距離(ピクセル)
    /// <summary>
    /// Set on every frame the settings panel or end state blocks play; jumps are refused until it
    /// clears.
    /// </summary>
    private bool needButtonRelease = false; // メッセージ消去や決定ボタンの押しっぱなし防止

    /// <summary>
    /// Also used by the tap-to-jump test, which measures how far the first finger moved from here.
    /// </summary>
    private Vector2 dragStartPos;
    private bool isDragging = false;
    /// <summary>
    /// Written in Update and read in FixedUpdate, so movement uses the latest frame's input.
    /// </summary>
    private float virtualH = 0f; // 最終的な左右の入力値
    private float virtualV = 0f; // 最終的な前後の入力値

    /// <summary>
    /// Caches the Rigidbody and the main camera's transform for later use. Freezing X/Z rotation
    /// keeps the body upright, and continuous collision detection reduces passing through thin
    /// walls at speed.
    /// </summary>
    void Awake()
    {
        rb = GetComponent<Rigidbody>();
        camTransform = Camera.main.transform;
        
        // X/Z軸の回転を固定（転倒防止）
        if (rb != null)
        {
            rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
        }
    }

    void Update()
    {
        // Because app may be null, movement input is still read without it, but the jump block
        // below needs a non-null app.
        var app = FindObjectOfType<MazeAppScript>();
        if (invincibleTimer > 0f)
        {
            invincibleTimer -= Time.deltaTime;
        }
        
        // Settingパネルが開いているかどうかの判定
        if (app != null && (app.IsSettingOpen() || app.IsEnd()))
        {
            // Setting the lock here means a button still held when the panel closes cannot also
            // trigger a jump.
            needButtonRelease = true;
            isDragging = false;
            virtualH = 0f;
            virtualV = 0f;
            return; // 設定中は動かない/ジャンプしないようにreturn
        }

        // ボタンが離されたらロックを解除
        if (needButtonRelease && !Input.GetKey(KeyCode.JoystickButton0) && !Input.GetMouseButton(1) && Input.touchCount == 0)
        {
            // The lock clears only on a frame with gamepad button 0 and the right mouse button
            // both up and no touches at all.
            needButtonRelease = false;
        }

        // --- 移動入力の取得（キーボード + タッチ + マウス） ---
        virtualH = Input.GetAxis("Horizontal");
        // Keyboard and gamepad axes are the baseline; an active drag below can override them.
        virtualV = Input.GetAxis("Vertical");

        // Only the first touch steers. With no touch, the left mouse button acts as the drag.
        bool isTouch = Input.touchCount > 0;
        bool isDown = false;
        bool isUp = false;
        Vector2 pos = Vector2.zero;

        if (isTouch)
        {
            Touch t = Input.GetTouch(0);
            pos = t.position;
            if (t.phase == TouchPhase.Began) isDown = true;
            if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) isUp = true;
        }
        else
        {
            pos = Input.mousePosition;
            if (Input.GetMouseButtonDown(0)) isDown = true;
            if (Input.GetMouseButtonUp(0)) isUp = true;
        }

        if (isDown)
        {
            // A press records the anchor, and all later drag offsets are measured from it.
            dragStartPos = pos;
            isDragging = true;
        }
        else if (isUp)
        {
            isDragging = false;
        }

        // For the mouse, the button must also still be held, so a missed release does not leave
        // the drag running.
        if (isDragging && (isTouch || Input.GetMouseButton(0)))
        {
            Vector2 diff = pos - dragStartPos;
            // dragThresholdピクセル動かしたら最大入力になるように正規化
            float normX = Mathf.Clamp(diff.x / dragThreshold, -1f, 1f);
            // Example with dragThreshold 100: an offset of (30, -250) gives normX 0.3 and normY
            // -2.5, which is clamped to -1.
            float normY = Mathf.Clamp(diff.y / dragThreshold, -1f, 1f);

            // Dead zone: with threshold 100, the drag must pass 5 pixels on an axis before it
            // replaces the keyboard values.
            if (Mathf.Abs(normX) > 0.05f || Mathf.Abs(normY) > 0.05f)
            {
                virtualH = normX; // X方向（右スワイプ・D移動＝右）
                virtualV = normY; // Y方向（上スワイプ・W前移動＝オブジェクトの前方向)
            }
        }

        // ゲームオーバー中以外はジャンプ入力を受け付ける
        if (app != null && !app.IsEnd())
        {
            // Any one source below is enough to trigger a jump, and several on the same frame
            // still give one jump.
            bool jumpTriggered = false;
            // ゲームパッドのボタン0
            if (Input.GetKeyDown(KeyCode.JoystickButton0)) jumpTriggered = true;
            // マウスの右クリック
            if (Input.GetMouseButtonDown(1)) jumpTriggered = true;
            // スペースキー
            if (Input.GetKeyDown(KeyCode.Space)) jumpTriggered = true;

            // スマホタップの形別対応
            for (int i = 0; i < Input.touchCount; i++)
            {
                Touch t = Input.GetTouch(i);
                // A second finger landing jumps while the first finger keeps steering.
                if (i > 0 && t.phase == TouchPhase.Began)
                {
                    jumpTriggered = true; // 2本目の指がタッチされたタイミング
                }
                else if (i == 0 && t.phase == TouchPhase.Ended)
                {
                    // 指を離す直前に指が動いていない（移動しきれていない）なら短いタップとしてジャンプ
                    if (Vector2.Distance(t.position, dragStartPos) < 15f)
                    {
                        // The first finger lifting within 15 pixels of where it went down counts
                        // as a tap jump, even though it never steered.
                        jumpTriggered = true;
                    }
                }
            }

            // ジャンプトリガーの実行（地面にいて、かつビジーでないとき）
            if (jumpTriggered && transform.position.y < 1.3f && !needButtonRelease)
            {
                // Vertical velocity is overwritten, not added to, so the jump speed is jumpForce
                // whatever the fall speed. The ground test is a fixed height (y below 1.3). The
                // 0.8/1.2 squash is then eased back by the Lerp below.
                rb.linearVelocity = new Vector3(rb.linearVelocity.x, jumpForce, rb.linearVelocity.z);
                transform.localScale = new Vector3(0.8f, 1.2f, 0.8f);
                hopTimer = 0f;
                
                // ジャンプSEを再生
                if (seSource != null && app != null && app.seJumpForPreview != null)
                {
                    // 音量は設定側の倍率を使用
                    seSource.PlayOneShot(app.seJumpForPreview, app.volJumpMultiplier); 
                }
            }
        }

        // 滞空中の伸び演出
        Vector3 flyTarget = targetScale;
        // While moving vertically faster than 0.1 with neither jump button held, the target
        // becomes a slight stretch of the rest scale: x and z times 0.97, y times 1.05.
        if (Mathf.Abs(rb.linearVelocity.y) > 0.1f && !Input.GetKey(KeyCode.JoystickButton0) && !Input.GetMouseButton(1))
        {
            flyTarget = new Vector3(targetScale.x * 0.97f, targetScale.y * 1.05f, targetScale.z * 0.97f);
        }
        // A factor of deltaTime times 10 closes about a sixth of the remaining gap per frame at 60
        // fps.
        transform.localScale = Vector3.Lerp(transform.localScale, flyTarget, Time.deltaTime * 10f);
    }

    /// <summary>
    /// Only the first contact is examined. If its normal's y is above 0.4, the hit is a stomp;
    /// otherwise it is a side hit that may deal damage.
    /// </summary>
    private void OnCollisionEnter(Collision collision)
    {
        if (collision.gameObject.CompareTag("enemy"))
        {
            // 【踏みつけ判定】法線の上向き成分が0.4以上なら上から踏んでいる
            if (collision.contacts[0].normal.y > 0.4f)
            {
                EnemyMoveScript enemy = collision.gameObject.GetComponent<EnemyMoveScript>();
                // The enemy script may sit on a child of the tagged object.
                if (enemy == null) enemy = collision.gameObject.GetComponentInChildren<EnemyMoveScript>();

                if (enemy != null)
                {
                    enemy.Defeat();
                    
                    // スコアを加算（撃破位置を渡す）
                    var app = FindObjectOfType<MazeAppScript>();
                    // The enemy's position is passed so the app can place the score at the defeat
                    // point.
                    if (app != null) app.AddEnemyDefeatScore(collision.transform.position);

                    // Y速度を一度ゼロにしてからバウンド加速し、確実に弾ませる
                    if (rb != null)
                    {
                        rb.linearVelocity = new Vector3(rb.linearVelocity.x, 0f, rb.linearVelocity.z);
                        // Zeroing Y first makes every stomp bounce start from the same 5-unit
                        // impulse, whether the body was falling fast or slowly.
                        rb.AddForce(Vector3.up * 5f, ForceMode.Impulse);
                    }
                    // Keeps a lingering contact from the same enemy from counting as a side hit
                    // right after the stomp.
                    invincibleTimer = 0.1f; // 0.1秒間の無敵（直後の被ダメージ判定を防ぐ）
                }
            }
            // 【被ダメージ判定】横から激突したとき
            else if (invincibleTimer <= 0f)
            {
                // Damage is only dealt while the game has not ended, so hits after game over do
                // nothing.
                var app = FindObjectOfType<MazeAppScript>();
                if (app != null && !app.IsEnd())
                {
                    app.LossPower(app.damagePerHit);
                    app.ShowFloatingText(transform.position, "-" + app.damagePerHit.ToString() + "power", Color.red); // マイナス
                    
                    // ダメージSEを再生
                    if (seSource != null && seDamage != null)
                    {
                        seSource.PlayOneShot(seDamage, volDamage);
                    }
                    
                    // ノックバック
                    Vector3 knockDir = transform.position - collision.transform.position;
                    // Y is set to 0.1 before normalizing, so the push is mostly horizontal with a
                    // slight lift. For an enemy 2 units away on X, the direction is about (0.999,
                    // 0.05, 0) times 7.
                    knockDir.y = 0.1f;
                    if (rb != null) rb.AddForce(knockDir.normalized * 7f, ForceMode.Impulse);

                    // A full second of immunity stops repeated contact with one enemy from
                    // draining power every frame.
                    invincibleTimer = 1.0f; // 1秒間の無敵
                }
            }
        }
    }

    /// <summary>
    /// Every effect below needs the app and is skipped after the game has ended.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        var app = FindObjectOfType<MazeAppScript>();
        if (app == null || app.IsEnd()) return; // ゲームオーバー中の干渉防止

        // The goal is recognised by its object name, not by a tag.
        if (other.gameObject.name == "goal")
        {
            // 全部集まるまでゴールさせない
            if (app.itemsRemaining <= 0)
            {
                // 全部集まっていたらグッドエンド
                app.GoodEnd();
            }
            else
            {
                // 集まっていないなら、ゴール（扉）から弾き出す
                Vector3 bounceDir = (transform.position - other.transform.position).normalized;
                // Y is overwritten after normalizing, so the vector is not unit length; a purely
                // horizontal offset gives magnitude about 1.02 before the impulse of 10.
                bounceDir.y = 0.2f;
                if (rb != null)
                {
                    // Clearing velocity first stops inward speed from cancelling the push away
                    // from the door.
                    rb.linearVelocity = Vector3.zero;
                    rb.AddForce(bounceDir * 10f, ForceMode.Impulse);
                }
                // ヒント表示
                app.messageText.gameObject.SetActive(true);
                app.messageText.text = "Get all items first!\n" + app.itemsRemaining + " left";
                // Invoke runs on scaled time, so the hint stays up longer if time is slowed.
                Invoke("HideHint", 2.0f);
            }
        }

        if (other.gameObject.CompareTag("item"))
        {
            // アイテムにアタッチされたスクリプトから回復量(recoveryAmount)とスコア加算量(scorePoints)を取得
            var itemScript = other.GetComponent<ItemScript>();
            // Items without an ItemScript fall back to 20 power and 10 points.
            int rec = itemScript != null ? itemScript.recoveryAmount : 20;
            int sco = itemScript != null ? itemScript.scorePoints : 10;

            // Power回復とポイント加算の文字を1つのメッセージとしてまとめて表示（緑、水色の2行）
            string floatMsg = "<color=#00FF00>+" + rec.ToString() + "power</color>\n<color=#00FFFF>+" + sco.ToString() + "point</color>";
            app.ShowFloatingText(transform.position, floatMsg, Color.white);
            app.AddItemEffect(rec, sco);
            
            // アイテム獲得時の通常SEを再生
            if (seSource != null && seRecovery != null)
            {
                seSource.PlayOneShot(seRecovery, volRecovery);
            }
            
            // The item is destroyed after its effects are applied, so it cannot trigger a second
            // pickup.
            Destroy(other.gameObject);
        }
    }

    /// <summary>
    /// Clears the goal hint only while the game is still running, so a message shown at game end is
    /// left in place.
    /// </summary>
    void HideHint()
    {
        var app = FindObjectOfType<MazeAppScript>();
        if (app != null && !app.IsEnd())
        {
            app.messageText.text = "";
            app.messageText.gameObject.SetActive(false);
        }
    }

    void FixedUpdate()
    {
        // Every step below uses rb, so nothing runs without it.
        if (rb == null) return;

        var app = FindObjectOfType<MazeAppScript>();
        // Settingパネルが開いているかどうかの判定
        if (app != null && (app.IsSettingOpen() || app.IsEnd())) 
        {
            // Velocity is not written while the body is kinematic.
            if (rb.isKinematic) return; // リジッドボディが無効化中の場合は操作しない
            
            // 移動と回転を強制ストップ（物理演算のドリフト防止）
            rb.linearVelocity = new Vector3(0, rb.linearVelocity.y, 0);
            // Horizontal velocity and spin are cleared, but vertical velocity is kept, so the body
            // still falls while the game is paused.
            rb.angularVelocity = Vector3.zero;
            return; // 設定画面を開いている間はプレイヤーを動かさない
        }

        // --- 移動入力の取得（キーボード + マウス/スワイプ 統合入力を適用） ---
        float h = virtualH;
        float v = virtualV;
        // Its magnitude decides between steering (above 0.4) and stopping.
        Vector3 input = new Vector3(h, 0, v);

        // 地面にいるか判定
        bool isGrounded = transform.position.y < 1.3f;

        // 入力がある場合（ぴょこぴょこ移動）
        if (input.magnitude > 0.4f)
        {
            // The camera axes are flattened onto XZ and renormalized, so a tilted camera does not
            // push the body into or away from the floor.
            Vector3 forward = Vector3.Scale(camTransform.forward, new Vector3(1, 0, 1)).normalized;
            Vector3 right = Vector3.Scale(camTransform.right, new Vector3(1, 0, 1)).normalized;
            // Normalizing gives every steering input the same hop strength once it passes 0.4, and
            // diagonals are no faster.
            Vector3 moveDir = (forward * v + right * h).normalized;

            // This can be zero when the inputs cancel after projection, and LookRotation needs a
            // non-zero direction.
            if (moveDir != Vector3.zero)
            {
                Quaternion targetRotation = Quaternion.LookRotation(moveDir);
                // With fixedDeltaTime 0.02 and turnSpeed 10, each step turns 20% of the remaining
                // angle.
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, Time.fixedDeltaTime * turnSpeed);
            }

            if (isGrounded)
            {
                hopTimer += Time.fixedDeltaTime;
                // Hops happen once every hopInterval of grounded steering, not on every step.
                if (hopTimer >= hopInterval)
                {
                    // ぴょこぴょこと移動する力（0.4倍に絞る）
                    Vector3 hopForce = moveDir * (speed * 0.4f) + Vector3.up * 3.5f;
                    // With speed 20, the impulse is moveDir times 8 plus 3.5 upward.
                    rb.AddForce(hopForce, ForceMode.Impulse);
                    hopTimer = 0f;
                    
                    // ホップSEを再生
                    if (seSource != null && app != null && app.seHop != null)
                    {
                        seSource.PlayOneShot(app.seHop, app.volHopMultiplier);
                    }
                }
            }
            else
            {
                // Keeping the timer full while airborne makes the body hop on its first grounded
                // step after landing.
                hopTimer = hopInterval; // 空中では次の着地を構える
            }
        }
        else
        {
            // キー入力がない場合：
            // 滑りを止める（X/Z）。Y速度（落下速度）はそのまま維持。
            rb.linearVelocity = new Vector3(0, rb.linearVelocity.y, 0);
            // With no input, sliding and spin stop at once, and the full timer makes the next
            // input hop straight away.
            rb.angularVelocity = Vector3.zero;
            hopTimer = hopInterval;
        }

        // カスタムの重力
        if (rb.useGravity)
        {
            // Physics.gravity is already applied once by useGravity, so only the extra multiple is
            // added.
            Vector3 extraGravity = Physics.gravity * (gravityMultiplier - 1f);
            rb.AddForce(extraGravity, ForceMode.Acceleration);
        }

        // 移動速度（XZ平面）の上限制限をかける
        Vector3 horizontalVel = new Vector3(rb.linearVelocity.x, 0, rb.linearVelocity.z);
        // Example with maxSpeed 12: a horizontal velocity of (9, 0, 12) has magnitude 15 and is
        // scaled to (7.2, 0, 9.6), with Y unchanged.
        if (horizontalVel.magnitude > maxSpeed)
        {
            Vector3 cappedVel = horizontalVel.normalized * maxSpeed;
            rb.linearVelocity = new Vector3(cappedVel.x, rb.linearVelocity.y, cappedVel.z);
        }
    }
}
