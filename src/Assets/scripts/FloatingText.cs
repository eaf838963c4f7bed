/*
 * Shows a text popup that rises 2 units per second and fades to transparent over one second. Each
 * frame it turns to the main camera's facing, and it destroys itself when the time runs out.
 */
using UnityEngine;
using TMPro;

public class FloatingText : MonoBehaviour
{
    private float moveSpeed = 2f;
    private float duration = 1f;
    private float timer;

    [SerializeField] private TextMeshPro textMesh;

    void Awake()
    {
        // インスペクターで未設定の場合は自身から取得する
        if (textMesh == null)
        {
            textMesh = GetComponent<TextMeshPro>();
        }
    }

    public void Setup(string text, Color color)
    {
        // Awakeが呼ばれる前にSetupが呼ばれた場合のフォールバック
        if (textMesh == null)
        {
            textMesh = GetComponent<TextMeshPro>();
        }

        textMesh.text = text;
        textMesh.color = color;
        // Each call restarts the fade. Without a call timer starts at 0 and the object is
        // destroyed on its first Update.
        timer = duration;
    }

    void Update()
    {
        transform.position += Vector3.up * moveSpeed * Time.deltaTime;
        
        timer -= Time.deltaTime;

        if (textMesh != null)
        {
            Color c = textMesh.color;
            // Alpha is the remaining fraction of time, so 0.25 s left gives 0.25. This overrides
            // any alpha passed to Setup.
            c.a = timer / duration; // Fade out
            textMesh.color = c;
        }

        if (timer <= 0)
        {
            Destroy(gameObject);
        }

        // Always face camera
        if (Camera.main != null)
        {
            transform.forward = Camera.main.transform.forward;
        }
    }
}
