/*
 * Runs the title menu and the change into the first stage. Start freezes scaled time and sets up a
 * three-entry cursor: the difficulty slider, Start and Exit. The cursor moves by axis input, mouse
 * hover through added EventTrigger entries, or clicks, and it is shown by scaling and tinting the
 * selected entry. Choosing Start runs a coroutine that fades to black on unscaled time, then hides
 * the title and hands the difficulty to MazeAppScript. It then starts stage 1, restores time,
 * fades back in and destroys this object. Once isStarting is set, all menu input is ignored.
 */
using UnityEngine;
using UnityEngine.UI;

public class TitleScreenScript : MonoBehaviour
{
    // --- Inspectorで紐付けるUI要素 ---
    [Header("UI Elements")]
    [SerializeField] private GameObject titlePanel;      // タイトル画面全体のパネル
    [SerializeField] private Image fadeOverlay;          // フェード用の黒いイメージ

    [Header("New UI Components")]
    [SerializeField] private Slider modeSlider;          // 難易度切り替えスライダー
    [SerializeField] private GameObject startButtonObj;  // Startボタン
    [SerializeField] private GameObject exitButtonObj;   // Exitボタン

    [Header("Visual Settings")]
    [SerializeField] private Color normalColor = Color.white;           // 未選択時のカラー
    [SerializeField] private Color selectedColor = Color.yellow;        // 選択時のカラー
    /// <summary>
    /// Used for each half of the transition, so fade out and fade in together take about twice this
    /// time.
    /// </summary>
    [SerializeField] private float fadeDuration = 0.8f;  // フェードに掛ける時間

    // --- 内部変数 ---
    private bool isStarting = false;
    private MazeAppScript mazeApp;
    private bool isHardMode = false;                     // 現在の選択状態
    
    /// <summary>
    /// Counts down with unscaled time because timeScale is 0 on the title; each move sets it to 0.2
    /// seconds, limiting repeats while an axis is held.
    /// </summary>
    private float inputTimer = 0f;                       // キーボード操作の入力連打防止タイマー
    /// <summary>
    /// The base scales are recorded in Start, so the highlight is always base times 1.1 and never
    /// grows on repeated selection.
    /// </summary>
    private Vector3 sliderInitialScale = Vector3.one;    // スライダーの通常時スケール
    private Vector3 startInitialScale = Vector3.one;     // Startの通常時スケール
    private Vector3 exitInitialScale = Vector3.one;      // Exitの通常時スケール

    // 0:Slider, 1:Start, 2:Exit のカーソル選択位置を保持
    private int selectedIndex = 0;

    /// <summary>
    /// Hooks up listeners and hover events, then pauses time and draws the initial highlight.
    /// </summary>
    void Start()
    {
        // メインスクリプトを取得
        mazeApp = FindObjectOfType<MazeAppScript>();

        // タイトル画面表示
        if (titlePanel != null)
        {
            titlePanel.SetActive(true);
        }

        // フェード要素を初期化
        if (fadeOverlay != null)
        {
            fadeOverlay.gameObject.SetActive(true);
            // The overlay is active but fully transparent until the fade starts.
            fadeOverlay.color = new Color(0f, 0f, 0f, 0f);
        }

        // 通常時のスケールを記録しておく
        if (modeSlider != null) sliderInitialScale = modeSlider.transform.localScale;
        if (startButtonObj != null) startInitialScale = startButtonObj.transform.localScale;
        if (exitButtonObj != null) exitInitialScale = exitButtonObj.transform.localScale;

        // スライダーの設定
        if (modeSlider != null)
        {
            modeSlider.minValue = 0;
            modeSlider.maxValue = 1;
            // With whole numbers on a 0-to-1 range, the slider can only hold 0 (normal) or 1
            // (hard).
            modeSlider.wholeNumbers = true;
            // The value is set before the listener is added, so this first assignment does not
            // call OnSliderValueChanged.
            modeSlider.value = isHardMode ? 1f : 0f;
            // ドラッグ操作も許可するのでリスナーを登録
            modeSlider.onValueChanged.AddListener(OnSliderValueChanged);

            // マウスホバーでのカーソル同期 (EventTriggerを追加)
            AddHoverEvent(modeSlider.gameObject, 0);
        }

        // ボタンのイベントリスナー登録
        if (startButtonObj != null)
        {
            Button startBtn = startButtonObj.GetComponent<Button>();
            if (startBtn != null) startBtn.onClick.AddListener(OnStartButtonClicked);
            
            // マウスホバーでのカーソル同期
            AddHoverEvent(startButtonObj, 1);
        }

        if (exitButtonObj != null)
        {
            Button exitBtn = exitButtonObj.GetComponent<Button>();
            if (exitBtn != null) exitBtn.onClick.AddListener(OnExitButtonClicked);
            
            // マウスホバーでのカーソル同期
            AddHoverEvent(exitButtonObj, 2);
        }

        // Pausing scaled time holds the game behind the title; the menu itself runs on unscaled
        // time.
        Time.timeScale = 0f;
        UpdateSelectionVisuals(); // 初期エフェクト更新
    }

    void Update()
    {
        if (isStarting) return;

        if (inputTimer > 0f)
        {
            inputTimer -= Time.unscaledDeltaTime;
        }

        // 1. 上下カーソル移動 (↑ / ↓)
        float vertInput = Input.GetAxis("Vertical");
        // Down (negative) advances the cursor with wraparound: down from 2 goes to 0, and up from
        // 0 gives (0 - 1 + 3) % 3 = 2.
        if (inputTimer <= 0f && Mathf.Abs(vertInput) > 0.5f)
        {
            PlayMenuSelectSE();
            if (vertInput < -0.5f) // 下
            {
                selectedIndex = (selectedIndex + 1) % 3;
            }
            else if (vertInput > 0.5f) // 上
            {
                selectedIndex = (selectedIndex - 1 + 3) % 3;
            }
            UpdateSelectionVisuals();
            inputTimer = 0.2f;
        }

        // 2. スライダーの左右調整（キーボード）
        float horizInput = Input.GetAxis("Horizontal");
        // Left and right only change the mode while the slider is selected. Setting the value
        // fires onValueChanged, which repeats the selection update.
        if (selectedIndex == 0 && inputTimer <= 0f && Mathf.Abs(horizInput) > 0.5f)
        {
            PlayMenuSelectSE();
            isHardMode = horizInput > 0.5f;
            if (modeSlider != null) modeSlider.value = isHardMode ? 1f : 0f;
            inputTimer = 0.2f;
        }

        // 3. 決定操作 (パッドのボタン0 / Space / Enterキー)
        if (Input.GetKeyDown(KeyCode.JoystickButton0) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return))
        {
            // Confirming while the slider is selected does nothing.
            if (selectedIndex == 1)
            {
                PlayMenuSelectSE();
                StartGame(); // スタート選択中ならゲーム開始
            }
            else if (selectedIndex == 2)
            {
                PlayMenuSelectSE();
                ExitApplication(); // Exit選択中ならアプリ終了
            }
        }

        // 4. パッドのボタン2で終了ショートカット
        if (Input.GetKeyDown(KeyCode.JoystickButton2))
        {
            // Gamepad button 2 quits no matter where the cursor is.
            PlayMenuSelectSE();
            ExitApplication();
        }
    }

    // --- EventTrigger生成・紐付け関数 ---
    private void AddHoverEvent(GameObject obj, int index)
    {
        // An existing EventTrigger is reused. Each call adds one PointerEnter entry that moves the
        // cursor to the given index unless the game is starting.
        var trigger = obj.GetComponent<UnityEngine.EventSystems.EventTrigger>();
        if (trigger == null)
        {
            trigger = obj.AddComponent<UnityEngine.EventSystems.EventTrigger>();
        }

        var entry = new UnityEngine.EventSystems.EventTrigger.Entry();
        entry.eventID = UnityEngine.EventSystems.EventTriggerType.PointerEnter;
        entry.callback.AddListener((data) => {
            if (isStarting) return;
            selectedIndex = index;
            UpdateSelectionVisuals();
        });
        trigger.triggers.Add(entry);
    }

    // --- カーソルターゲットのサイズ・色変更 ---
    private void UpdateSelectionVisuals()
    {
        // The multiplier is applied to the stored base scale, so selection changes never compound.
        float scaleMultiplier = 1.1f; // 選択時は10%アップ

        // 1. Slider
        if (modeSlider != null)
        {
            modeSlider.transform.localScale = (selectedIndex == 0) ? sliderInitialScale * scaleMultiplier : sliderInitialScale;
            // Slider(Background/Fill)の色指定
            Image fill = modeSlider.GetComponentInChildren<Image>();
            // GetComponentInChildren checks the slider's own object before its children, so the
            // tinted Image is the first one found in that order.
            if (fill != null) fill.color = (selectedIndex == 0) ? selectedColor : normalColor;
        }

        // 2. Start Button
        if (startButtonObj != null)
        {
            startButtonObj.transform.localScale = (selectedIndex == 1) ? startInitialScale * scaleMultiplier : startInitialScale;
            Image img = startButtonObj.GetComponent<Image>();
            if (img != null) img.color = (selectedIndex == 1) ? selectedColor : normalColor;
        }

        // 3. Exit Button
        if (exitButtonObj != null)
        {
            exitButtonObj.transform.localScale = (selectedIndex == 2) ? exitInitialScale * scaleMultiplier : exitInitialScale;
            Image img = exitButtonObj.GetComponent<Image>();
            if (img != null) img.color = (selectedIndex == 2) ? selectedColor : normalColor;
        }
    }

    // --- スライダー変更時の処理 ---
    private void OnSliderValueChanged(float value)
    {
        selectedIndex = 0; // スライダー操作したらスライダーにカーソルを合わせる
        // Any value of 0.5 or more counts as hard, which covers a drag as well as keyboard input.
        isHardMode = value >= 0.5f;
        UpdateSelectionVisuals();
    }

    // --- Startボタンの処理 ---
    private void OnStartButtonClicked()
    {
        // Stops a second click during the fade from starting the game twice.
        if (isStarting) return;
        selectedIndex = 1; // カーソルターゲットを強制更新
        UpdateSelectionVisuals();
        PlayMenuSelectSE();
        StartGame();
    }

    // --- Exitボタンの処理 ---
    private void OnExitButtonClicked()
    {
        if (isStarting) return;
        selectedIndex = 2; // カーソルターゲットを強制更新
        UpdateSelectionVisuals();
        PlayMenuSelectSE();
        ExitApplication();
    }

    // --- 選択SE再生 ---
    private void PlayMenuSelectSE()
    {
        if (mazeApp != null && mazeApp.seSource != null && mazeApp.seMenuSelect != null)
        {
            mazeApp.seSource.PlayOneShot(mazeApp.seMenuSelect, 1f);
        }
    }

    // --- アプリケーション終了関数 ---
    private void ExitApplication()
    {
        // In the editor, Application.Quit has no effect.
        Application.Quit();
    }

    // --- ゲーム開始・フェードプロセス ---
    private void StartGame()
    {
        // Setting the flag before the coroutine starts blocks all menu input for the whole fade.
        isStarting = true;
        StartCoroutine(StartGameRoutine());
    }

    private System.Collections.IEnumerator StartGameRoutine()
    {
        // フェードアウト (暗くする)
        float elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            // Unscaled time is needed here because timeScale is still 0, and scaled deltas would
            // keep the loop from ending.
            elapsed += Time.unscaledDeltaTime;
            // On the last frame t can pass 1; Mathf.Lerp clamps t, so alpha stops at full black.
            float t = elapsed / fadeDuration;
            if (fadeOverlay != null)
                fadeOverlay.color = new Color(0f, 0f, 0f, Mathf.Lerp(0f, 1f, t));
            yield return null;
        }

        // 暗転中にタイトルを片付ける
        if (titlePanel != null)
        {
            titlePanel.SetActive(false);
        }

        // MazeApp側にHardモードフラグを通知
        if (mazeApp != null)
        {
            // The hard-mode flag is handed over before StartStage so the stage is built with it.
            mazeApp.isHardMode = isHardMode;
            
            // HUDを表示
            if (mazeApp.hudPanelTMP != null)
            {
                mazeApp.hudPanelTMP.SetActive(true);
            }
            // ステージ1開始
            mazeApp.StartStage(1, false);
        }

        // Time resumes only after the stage is set up behind the black overlay.
        Time.timeScale = 1f;

        // フェードイン (明るくする)
        elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            // Scaled time now works, because timeScale was set to 1 above.
            elapsed += Time.deltaTime;
            float t = elapsed / fadeDuration;
            if (fadeOverlay != null)
                fadeOverlay.color = new Color(0f, 0f, 0f, Mathf.Lerp(1f, 0f, t));
            yield return null;
        }

        // 後始末
        if (fadeOverlay != null)
        {
            // The overlay is hidden once the fade-in ends. Destroying this object afterwards ends
            // the menu, along with its Update loop and listeners.
            fadeOverlay.gameObject.SetActive(false);
        }

        // 自分自身を破棄 (ゲーム起動後はもう不要なため)
        Destroy(gameObject);
    }
}
