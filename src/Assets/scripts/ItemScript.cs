/*
 * Holds a pickup's recovery, score and type values. Setup lifts and tints the pickup, and Update
 * spins it about the world Y axis each frame.
 */
using UnityEngine;

public class ItemScript : MonoBehaviour
{
    // データ保持用
    public int recoveryAmount;
    public int scorePoints;
    
    // 各アイテム固有の見た目設定
    [Header("Individual Appearance Settings")]
    public float heightOffset;
    public float rotationSpeed;
    
    /// <summary>
    /// アイテムの種類識別子
    /// </summary>
    public int itemType; 

    public void Setup(int recovery, int score, Color color, int type)
    {
        recoveryAmount = recovery;
        scorePoints = score;
        itemType = type;

        // 高さをアイテムごとの設定に応じて調整
        transform.position += new Vector3(0, heightOffset, 0);

        // 色を適用
        Renderer[] renderers = GetComponentsInChildren<Renderer>();
        foreach (Renderer r in renderers)
        {
            // Only untextured materials are tinted. Reading Renderer.material gives this renderer
            // its own material instance, so items that share a material are not recolored.
            if (r.material.mainTexture == null)
            {
                r.material.color = color;
            }
        }
    }

    void Update()
    {
        // 設定された回転スピードで回る
        if (rotationSpeed != 0)
        {
            transform.Rotate(0, rotationSpeed * Time.deltaTime, 0, Space.World);
        }
    }
}
