/*
 * Drives one maze enemy through its Rigidbody. Each physics step it freezes while the maze app
 * reports settings open or the game ended, and re-rolls its heading after half a second near
 * standstill. In hard mode it chases the player when a line of sight clears the walls. Otherwise
 * it keeps an axis-aligned heading from FindNewDirection, which is asked again on wall or enemy
 * contact, on losing sight and while inside avoidanceDist of the goal. Defeat stops all of this
 * and plays a squash before destroying the object.
 */
using UnityEngine;
using System.Collections; // 早期終了のためにコルーチンを使用
using System.Collections.Generic;

public class EnemyMoveScript : MonoBehaviour
{
    [SerializeField] private float speed = 2f;
    [SerializeField] private float rotationSpeed = 10f;

    private Rigidbody rb;
    private Vector3 moveDirection;
    /// <summary>
    /// FindNewDirection fills this with the heading held at call time, and its first pass then
    /// prefers any other axis direction.
    /// </summary>
    private Vector3 lastDirection; // Uターン防止用
    private Transform goalTransform;
    /// <summary>
    /// Radius around goalTransform. While the enemy is closer than this, FixedUpdate keeps asking
    /// FindNewDirection for a heading that does not approach the goal. It stays 0 until SetGoalInfo
    /// is called.
    /// </summary>
    private float avoidanceDist;
    /// <summary>
    /// Adds fixed-step time only across consecutive slow steps. Any step at or above 0.5 units per
    /// second of horizontal speed resets it.
    /// </summary>
    private float stuckTimer = 0f; // 停止検知用
    
    // ハードモード追跡用
    private bool isTracking;
    private GameObject playerRef;
    private MazeAppScript mazeApp;
    /// <summary>
    /// Sight checks run only while this is zero or below, and each FixedUpdate counts it down by
    /// the fixed step.
    /// </summary>
    private float ignoreSightTimer = 0f;

    private bool isDead = false; // 倒された状態フラグ

    void Start()
    {
        rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            // 回転X, Y, Z固定 - 移動のみ
            rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ;
        }
        mazeApp = Object.FindObjectOfType<MazeAppScript>();
        if (mazeApp != null) playerRef = mazeApp.player;
        // moveDirection is still zero here, so lastDirection becomes zero and no axis direction is
        // excluded.
        FindNewDirection();
    }

    void FixedUpdate()
    {
        // オーガメニューを開いている時は完全に停止
        MazeAppScript app = Object.FindObjectOfType<MazeAppScript>();
        if (app != null && (app.IsSettingOpen() || app.IsEnd()))
        {
            // Only horizontal velocity is zeroed, and y is kept so gravity still acts during the
            // pause. This runs before the isDead check.
            if (rb != null) rb.linearVelocity = new Vector3(0, rb.linearVelocity.y, 0);
            return;
        }

        if (rb == null || isDead) return;

        // 停止検知（何かに接触して止まった場合の強制脱出）
        Vector3 currentVel = new Vector3(rb.linearVelocity.x, 0, rb.linearVelocity.z);
        if (currentVel.magnitude < 0.5f)
        {
            stuckTimer += Time.fixedDeltaTime;
            // With a 0.02 s fixed step this is 25 consecutive slow steps. The timer then restarts,
            // so an enemy that stays stuck re-rolls every half second.
            if (stuckTimer >= 0.5f) // 0.5秒間止まったら方向転換
            {
                FindNewDirection();
                stuckTimer = 0f;
            }
        }
        else
        {
            stuckTimer = 0f;
        }

        // ハードモード：視界による追跡（見失うロジック付き）
        if (ignoreSightTimer > 0) ignoreSightTimer -= Time.fixedDeltaTime;

        bool canSeePlayer = false;
        bool straightPath = false;

        if (app != null && app.isHardMode && playerRef != null && ignoreSightTimer <= 0)
        {
            Vector3 eyePos = transform.position;
            SphereCollider sc = GetComponent<SphereCollider>();
            float checkRadius = 0.35f;
            if (sc != null) {
                // Rays start at the sphere collider's world-space center, or half a unit above the
                // pivot if there is none. The target is likewise half a unit above the player's
                // pivot.
                eyePos = sc.bounds.center; // コライダーの中心（足元を除いた有効位置）
            } else {
                eyePos += Vector3.up * 0.5f;
            }
            Vector3 targetPos = playerRef.transform.position + Vector3.up * 0.5f;
            Vector3 toPlayer = targetPos - eyePos;
            float distToPlayer = toPlayer.magnitude;
            Vector3 flatDir = new Vector3(toPlayer.x, 0, toPlayer.z).normalized;

            // 中心と左右にずらした位置からチェックする (計3本)
            Vector3 perpendicular = Vector3.Cross(Vector3.up, flatDir).normalized;
            float shoulderOffset = checkRadius * 1.15f; // 目線上は大幅な凸凹を許容する
            Vector3[] checkPoints = new Vector3[] {
                eyePos,
                eyePos + perpendicular * shoulderOffset,
                eyePos - perpendicular * shoulderOffset
            };

            foreach (Vector3 cp in checkPoints) {
                // RaycastAll returns every hit along the segment. Only colliders tagged ob_wall
                // block, so other enemies, items or the player do not.
                RaycastHit[] hitTargets = Physics.RaycastAll(cp, toPlayer.normalized, distToPlayer);
                bool blocked = false;

                foreach (var hit in hitTargets) {
                    if (hit.collider.CompareTag("ob_wall")) {
                        blocked = true;
                        break;
                    }
                }

                if (!blocked) {
                    canSeePlayer = true;
                    break; // いずれかの視線が通っていれば見つけたと判定
                }
            }

            // 判定に少し太い図形（SphereCast）を使い、直感的な「肩幅」判定にする。
            // わずかなブロック端のすれすれでプレイヤーを見失わないよう余裕のある幅で判定
            if (canSeePlayer)
            {
                // A stricter test sweeps a 0.35-radius sphere along the center line. Only when no
                // ob_wall touches it does the enemy steer straight at the player.
                RaycastHit[] castHits = Physics.SphereCastAll(eyePos, checkRadius, toPlayer.normalized, distToPlayer);
                bool blockedStrict = false;
                foreach (var hit in castHits)
                {
                    if (hit.collider.CompareTag("ob_wall"))
                    {
                        blockedStrict = true;
                        break;
                    }
                }
                if (!blockedStrict)
                {
                    straightPath = true;
                }
            }
        }

        if (canSeePlayer)
        {
            isTracking = true;
            // If the player is seen but the sweep is blocked, isTracking stays true and
            // moveDirection is unchanged. Goal avoidance is also skipped while the player is
            // visible.
            if (straightPath)
            {
                Vector3 trackDir = playerRef.transform.position - transform.position;
                // Height is dropped so the chase stays on the floor plane. If the two are directly
                // above one another the vector is zero and the old heading is kept.
                trackDir.y = 0;
                if (trackDir != Vector3.zero)
                {
                    moveDirection = trackDir.normalized;
                }
            }
        }
        else
        {
            if (isTracking)
            {
                // 見失ったときの処理
                isTracking = false;
                // This runs once, on the step where sight is lost, and swaps the chase heading for
                // a fresh axis direction.
                FindNewDirection();
            }

            // 通常のゴール回避・ランダム移動
            if (goalTransform != null)
            {
                float distToGoal = Vector3.Distance(transform.position, goalTransform.position);
                // This fires on every step inside the radius, so the heading is re-rolled each
                // step until the enemy is back outside.
                if (distToGoal < avoidanceDist)
                {
                    FindNewDirection();
                }
            }
        }

        // 移動
        rb.linearVelocity = moveDirection * speed + new Vector3(0, rb.linearVelocity.y, 0);

        // 回転
        if (moveDirection != Vector3.zero)
        {
            Quaternion toRotation = Quaternion.LookRotation(moveDirection);
            // Each step turns a fixed fraction toward the heading. With rotationSpeed 10 and a
            // 0.02 s step that is 0.2 of the remaining angle, so facing eases in while velocity
            // already points the new way.
            transform.rotation = Quaternion.Slerp(transform.rotation, toRotation, Time.fixedDeltaTime * rotationSpeed);
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        // 壁や他の敵と衝突した時に即座に方向転換
        if (collision.gameObject.CompareTag("ob_wall") || collision.gameObject.CompareTag("enemy"))
        {
            FindNewDirection();
        }
    }

    /// <summary>
    /// Picks a heading in up to three passes over the four world axes in shuffled order. First it
    /// takes a clear direction other than the current one that does not close in on a nearby goal.
    /// Then it takes any clear direction. Last, it takes any direction other than the current one.
    /// </summary>
    private void FindNewDirection()
    {
        List<Vector3> directions = new List<Vector3> { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
        
        // 方向ごとにランダムな順序にしてシャッフル
        for (int i = 0; i < directions.Count; i++)
        {
            Vector3 temp = directions[i];
            // Swapping slot i with a random slot from i to the end (the int upper bound is
            // exclusive) is a Fisher–Yates shuffle, so each of the 24 orders is equally likely.
            int randomIndex = UnityEngine.Random.Range(i, directions.Count);
            directions[i] = directions[randomIndex];
            directions[randomIndex] = temp;
        }

        float currentDist = goalTransform != null ? Vector3.Distance(transform.position, goalTransform.position) : float.MaxValue;

        // まず「直前の方向」を避けた選択肢からチェック
        bool foundDir = false;
        Vector3 collisionCheckPos = transform.position;
        SphereCollider sc = GetComponent<SphereCollider>();
        float checkRadius = 0.35f;
        if (sc != null) {
            collisionCheckPos = sc.bounds.center; 
        } else {
            collisionCheckPos += Vector3.up * 0.5f;
        }

        // After a chase the heading may be diagonal, which matches none of the four axes, so
        // nothing is excluded.
        lastDirection = moveDirection; // 現在の向きを記録

        // 1. 直前の方向ではなく、障害物なしで、かつゴールに近すぎない方向へ
        foreach (var d in directions)
        {
            if (d != lastDirection || directions.Count <= 1)
            {
                // Sweeps a sphere of radius 0.35 for 1.5 units and ignores triggers. Hits on the
                // enemy's own collider or on item, goal or Player tags do not count as obstacles.
                RaycastHit[] hits = Physics.SphereCastAll(collisionCheckPos, checkRadius, d, 1.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                bool hitObstacle = false;
                
                foreach (var hit in hits)
                {
                    if (hit.collider.gameObject == gameObject) continue;
                    if (hit.collider.CompareTag("item") || hit.collider.CompareTag("goal") || hit.collider.CompareTag("Player"))
                        continue;

                    hitObstacle = true;
                    break;
                }

                if (!hitObstacle)
                {
                    // ゴールとの距離が回避半径より縮まない方向へ (ゴールから逃げる)。左右も可。
                    if (goalTransform != null && currentDist < avoidanceDist + 0.1f && Vector3.Distance(collisionCheckPos + d, goalTransform.position) < currentDist)
                         continue; 

                    moveDirection = d;
                    foundDir = true;
                    break;
                }
            }
        }

        // 安全な逃げ場がない場合
        if (!foundDir)
        {
            // 2. どこかはある場合 (直前の方向を含む)
            foreach (var d in directions)
            {
                // This pass drops both the exclusion of the current heading and the goal test,
                // taking the first clear direction in shuffled order.
                RaycastHit[] hits = Physics.SphereCastAll(collisionCheckPos, checkRadius, d, 1.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                bool hitObstacle = false;
                
                foreach (var hit in hits)
                {
                    if (hit.collider.gameObject == gameObject) continue;
                    if (hit.collider.CompareTag("item") || hit.collider.CompareTag("goal") || hit.collider.CompareTag("Player"))
                        continue;

                    hitObstacle = true;
                    break;
                }

                if (!hitObstacle)
                {
                    moveDirection = d;
                    foundDir = true;
                    break;
                }
            }
        }
        
        // それでもなければ強制的に進む
        if (!foundDir)
        {
            // Ignores obstacles. Of four axes at most one equals lastDirection, so this always
            // sets a heading.
            foreach (var d in directions)
            {
                if (d != lastDirection)
                {
                    moveDirection = d;
                    return;
                }
            }
        }
    }

    public void SetSpeed(float newSpeed)
    {
        speed = newSpeed;
    }

    public void SetGoalInfo(Transform goal, float dist)
    {
        // Until this is called, goalTransform is null and both FixedUpdate and FindNewDirection
        // skip goal avoidance.
        goalTransform = goal;
        avoidanceDist = dist;
    }

    // --- 戦闘システム用追加メソッド ---
    public void Defeat()
    {
        // Repeated calls do nothing, and from here on FixedUpdate returns before any movement.
        if (isDead) return;
        isDead = true;
        speed = 0;
        if (rb != null) 
        {
            rb.linearVelocity = Vector3.zero;
            // A kinematic body ignores forces and collision responses, so physics does not fight
            // the coroutine's direct position writes.
            rb.isKinematic = true;
        }
        Collider col = GetComponent<Collider>();
        if (col != null) col.enabled = false; // 潰れている間に踏み直し・接触されないように
        StartCoroutine(DefeatAnimationRoutine());
    }

    private IEnumerator DefeatAnimationRoutine()
    {
        // Over 0.5 s of scaled time the object goes to 1.5× width, 0.1× height and 1.2× depth and
        // sinks 0.25 units. A unit cube ends as 1.5 × 0.1 × 1.2.
        float duration = 0.5f;
        float elapsed = 0f;

        Vector3 startScale = transform.localScale;
        // 横方向に広がり、上下に潰れる
        Vector3 targetScale = new Vector3(startScale.x * 1.5f, startScale.y * 0.1f, startScale.z * 1.2f);

        Vector3 startPosition = transform.position;
        // 潰れた分だけ少し下げる
        Vector3 targetPosition = startPosition - new Vector3(0, 0.25f, 0);

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // t can pass 1 on the last frame. Vector3.Lerp clamps it, and the exact end values are
            // written after the loop.
            float t = elapsed / duration;
            transform.localScale = Vector3.Lerp(startScale, targetScale, t);
            transform.position = Vector3.Lerp(startPosition, targetPosition, t);
            yield return null;
        }

        // 完全にペシャンコになった状態（地面に接地したまま潰れたスタイル）
        transform.localScale = targetScale;
        transform.position = targetPosition;

        Destroy(gameObject);
    }

    /// <summary>
    /// Sets the layer on obj and then on every descendant, depth-first, skipping null children.
    /// </summary>
    private void SetLayerRecursively(GameObject obj, int newLayer)
    {
        if (obj == null) return;
        obj.layer = newLayer;

        foreach (Transform child in obj.transform)
        {
            if (child == null) continue;
            SetLayerRecursively(child.gameObject, newLayer);
        }
    }

    public void SetRotationSpeed(float newRotationSpeed)
    {
        rotationSpeed = newRotationSpeed;
    }
}
