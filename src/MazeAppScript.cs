/*
 * Runs the maze game stage after stage. It builds a random wall grid for each stage and drops the
 * walls and goal in from above. It spawns enemies and items, tracks power, score and items on the
 * HUD, and handles stage clear, game over, the settings menu, stage select and save/load. A stage
 * begins in StartStage, which sets the score, sky and light for the stage number, then calls
 * CreateMazeData to fill the grid and spawn objects, then autosaves. A start coroutine then plays
 * the drop and finally calls ReSet to clear endFlg. Other scripts use the public methods
 * AddItemEffect, LossPower, AddEnemyDefeatScore and GoodEnd to change power, score and stage
 * state, and IsEnd to check whether play is live. Update sends input to one mode per frame, and
 * JSON files beside the data folder hold per-mode progress and stage snapshots.
 */
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// All session state sits in fields on this one MonoBehaviour. Inspector fields tune stage growth,
/// speeds, items and audio. The private flags isGameOverSelection, isSettingOpen, isStageSelectOpen
/// and isGoalSequence decide which branch Update runs each frame, so only one input mode is live at
/// a time.
/// </summary>
public class MazeAppScript : MonoBehaviour
{
    public TMP_Text messageText;      // GAME OVER / STAGE CLEAR 表示用
    public GameObject panel;          // 通常のMENUパネル

    [Header("Player & Object Settings")]
    public GameObject player;
    public GameObject goalPrefab;
    public GameObject[] enemyPrefabs;
    public GameObject wallPrefab;
    public GameObject itemPrefab;
    public GameObject rareItemPrefab;
    public GameObject superRareItemPrefab;

    [Header("Basic Game Settings")]
    public int initialPower = 100;
    public int damagePerHit = 10;

    [Header("Stage Progression Settings")]
    public int baseSize = 7;
    public int sizeIncrement = 1;

    /// <summary>
    /// Enemy and item counts grow linearly the same way: stage 3 with the defaults asks for 2+2*1 =
    /// 4 enemies and 3+2*1 = 5 items. Fewer may appear when the 500 random tries run out.
    /// </summary>
    public int baseEnemyCount = 2;
    public int enemyCountIncrement = 1;

    public int baseItemCount = 3;
    public int itemCountIncrement = 1;

    [Header("EASYモード用の設定")]
    public float baseEnemySpeed = 2.0f;
    public float enemySpeedIncrement = 0.5f;
    public float enemyRotationSpeed = 10f; // 旋回スピード

    [Header("HARDモード用の設定")]
    public float hardEnemySpeed = 3.5f;
    public float hardSpeedIncrement = 0.5f;

    [Header("Enemy Safety Settings")]
    public float enemySpawnMinDistance = 10f;
    /// <summary>
    /// Handed to each enemy together with the goal transform through SetGoalInfo.
    /// </summary>
    public float enemyGoalAvoidanceDistance = 4f;

    [Header("Runtime Status (View Only)")]
    public int currentStage;
    public int totalScore;
    public int power = 100;
    public int itemsRemaining;
    public bool isHardMode = false;

    /// <summary>
    /// Highest stage the player may pick in stage select for each difficulty. NextStage raises it
    /// to the cleared stage + 1, and it is stored with the high scores in the system data file.
    /// </summary>
    private int maxStageEasy = 1;
    private int maxStageHard = 1;

    private int highScoreEasy = 0;
    private int highScoreHard = 0;

    /// <summary>
    /// Seeded from the tick count in Start and used for the maze layout, the goal side, spawn cells
    /// and item rarity. The drop animation uses UnityEngine.Random instead.
    /// </summary>
    private System.Random rnd;
    /// <summary>
    /// True from Start and from StartStage until ReSet runs after the intro, and again after
    /// BadEnd. IsEnd reports it, so play counts as stopped while a stage is being built.
    /// </summary>
    private bool endFlg = true;
    /// <summary>
    /// Score snapshot taken whenever a different stage starts. StartStage puts totalScore back to
    /// it when the same stage starts again, so a retry drops the points earned in the failed
    /// attempt.
    /// </summary>
    private int scoreAtStageStart = 0;

    [Header("Sound Settings")]
    public AudioSource bgmSource;
    public AudioSource seSource;
    public AudioClip bgmOpening;
    public AudioClip bgmPlaying;
    public AudioClip bgmGameOver;
    public AudioClip seStageClear;
    public AudioClip seHop;
    public AudioClip seJumpForPreview;

    [Range(0f, 1f)] public float volBgmOpening = 0.5f;
    [Range(0f, 1f)] public float volBgmPlaying = 0.5f;
    [Range(0f, 1f)] public float volBgmGameOver = 0.5f;
    [Range(0f, 1f)] public float volSeStageClear = 0.8f;
    public float volHopMultiplier = 0.3f;
    public float volJumpMultiplier = 0.8f;

    private bool isOpening = true;
    [Header("UI & Effect Prefabs")]
    public GameObject floatingTextPrefab;
    public AudioClip seEnemyDefeat;

    [Header("Enemy Defeat Settings")]
    public int enemyDefeatScore = 50;
    [Range(0f, 1f)] public float volSeEnemyDefeat = 0.8f;

    [Header("Setting Panel UI")]
    public GameObject volumePanel;
    public Slider bgmSlider;
    public Slider seSlider;

    public GameObject stageSelectButton;
    public GameObject saveButton;
    public GameObject loadButton;
    public GameObject fullscreenButton;
    public GameObject exitFullscreenButton;
    public GameObject quitButton;

    public AudioClip seMenuSelect;

    // --- UIゲームパッド＆演出用変数 ---
    [SerializeField] private GameObject menuButtonObj;           // MENUボタンのGameObject
    [Header("UI Visual Settings")]
    [SerializeField] private Color normalColor = Color.white;   // 通常時のボタン色
    [SerializeField] private Color selectedColor = Color.yellow; // 選択時のボタン色

    /// <summary>
    /// Original local scales, captured in Start. Highlight code multiplies these by 1.1 instead of
    /// the current scale, so repeated highlighting stays at 1.1 times the original size.
    /// </summary>
    private Vector3 menuBtnInitScale = Vector3.one;
    private Vector3 bgmSliderInitScale = Vector3.one;
    private Vector3 seSliderInitScale = Vector3.one;
    private Vector3 stageSelectBtnInitScale = Vector3.one;
    private Vector3 saveBtnInitScale = Vector3.one;
    private Vector3 loadBtnInitScale = Vector3.one;
    private Vector3 fullscreenBtnInitScale = Vector3.one;
    private Vector3 exitFullscreenBtnInitScale = Vector3.one;
    private Vector3 quitBtnInitScale = Vector3.one;
    private Vector3 stageSliderInitScale = Vector3.one;

    /// <summary>
    /// The focused row in the settings panel, 0 to 7, in the order BGM, SE, fullscreen, exit
    /// fullscreen, stage select, save, load, quit. HandleVolumeControl and UpdateSliderScale both
    /// use this order.
    /// </summary>
    private int selectedSliderIndex = 0;
    private bool isSettingOpen = false;
    /// <summary>
    /// Repeat delay for stick and key navigation, shared by all three menus. It counts down with
    /// unscaled time because settings and game over run while Time.timeScale is 0.
    /// </summary>
    private float inputTimer = 0f;

    [SerializeField] private GameObject volumePanelBgClickObj;


    [Header("Stage Select Panel UI Extension")]
    [SerializeField] private GameObject stageSelectStartButtonObj;
    private Vector3 stageStartBtnInitScale = Vector3.one;
    /// <summary>
    /// The stage shown in the stage select panel. It is kept between 1 and the unlocked maximum
    /// until ExecuteStageStart hands it to the transition.
    /// </summary>
    private int tempSelectedStage = 1;

    // 選択中のボタンインデックス（-1:MENU, 0~7:設定内ボタン, 10:Retry, 11:Title）
    private bool isGameOverSelection = false;
    /// <summary>
    /// 0 selects Retry and 1 selects Title. UpdateGameOverScale also treats the hover codes 10 and
    /// 11 as these two choices.
    /// </summary>
    private int gameOverSelectIndex = 0;

    [Header("Game Over Panel UI Extension")]
    [SerializeField] private GameObject gameOverPanel;          // ゲームオーバーパネル（半透明黒）
    [SerializeField] private GameObject retryButtonObj;         // RetryボタンのGameObject
    [SerializeField] private GameObject titleReturnButtonObj;    // タイトルに戻るボタンのGameObject

    private Vector3 gameOverRetryBtnInitScale = Vector3.one;
    private Vector3 gameOverTitleBtnInitScale = Vector3.one;

    /// <summary>
    /// Copy of the current stage's wall grid, where true means wall. It is taken before items mark
    /// their cells, and SaveGame and AutoSaveGame flatten it into JSON.
    /// </summary>
    private bool[,] currentMazeData; // マップ情報の保存用
    private int currentMazeW;        // 迷路の幅保存用

    [Header("Stage Select Panel UI")]
    public GameObject stageSelectPanel;      // ステージ選択パネル全体
    public Slider stageSlider;               // ステージ指定用のスライダー
    public TMP_Text stageValueTextTMP;       // 現在の値を表示するTextMeshPro

    private bool isStageSelectOpen = false;
    private int stageSelectIndex = 0;        // 0: Slider, 1: Start Button

    [Header("Master Volume Balance")]
    [Range(0f, 2f)] public float bgmCategoryFactor = 1f;
    [Range(0f, 2f)] public float seCategoryFactor = 1f;
    /// <summary>
    /// Per-track volume of the last BGM started by PlayBGM. Slider handlers multiply by it, so
    /// moving the BGM slider keeps each track's own balance.
    /// </summary>
    private float currentBgmMultiplier = 1f;

    // --- データ保存用クラス ---
    [System.Serializable]
    public class SaveData
    {
        /// <summary>
        /// Snapshot of one stage in progress, written by SaveGame and AutoSaveGame. The wall grid
        /// goes into mazeData flattened row by row at index i*mazeW + j, because JsonUtility does
        /// not serialize 2D arrays.
        /// </summary>
        public int currentStage;
        public int totalScore;
        public int scoreAtStageStart;
        public int power;
        public int itemsRemaining;
        public int totalItemsInStage;

        public int mazeW;
        public List<bool> mazeData;

        public float playerX;
        public float playerY;
        public float playerZ;

        public float goalX;
        public float goalY;
        public float goalZ;
        public float goalRotY;

        public List<EnemySaveData> enemies;
        public List<ItemSaveData> items;
    }

    // サブクラス：システムデータ
    [System.Serializable]
    public class SystemData
    {
        /// <summary>
        /// Per-difficulty unlocked stage and high score. LoadSystemData reads them in Start, and
        /// SaveSystemData writes them back whenever one of them grows.
        /// </summary>
        public int maxStageEasy = 1;
        public int maxStageHard = 1;
        public int highScoreEasy;
        public int highScoreHard;
    }

    [System.Serializable]
    public class EnemySaveData
    {
        public float x, y, z;
    }

    [System.Serializable]
    public class ItemSaveData
    {
        public float x, y, z;
        /// <summary>
        /// 0 normal, 1 rare, 2 super rare, matching typeVal in SetupItems. The load code treats any
        /// other value as a normal item.
        /// </summary>
        public int type;
    }
    // --- ここまで ---


    [Header("New HUD UI (TextMeshPro)")]
    public GameObject hudPanelTMP;
    public TMP_Text scoreTextTMP;
    public TMP_Text powerTextTMP;
    public TMP_Text itemsTextTMP;
    public TMP_Text stageTextTMP;
    public Slider powerSlider;

    [Header("Heart HUD Settings")]
    public Image[] heartImages;
    public Sprite heart10;
    public Sprite heart05;
    public Sprite heart00;

    [Header("Item Balancing Settings")]
    [Range(0, 100)] public int superRareRate = 5;
    [Range(0, 100)] public int rareRate = 20;

    [Header("Normal Item Stats")]
    public int normalRecovery = 20;
    public int normalScore = 10;

    [Header("Rare Item Stats")]
    public int rareRecovery = 40;
    public int rareScore = 50;

    [Header("Super Rare Item Stats")]
    public int superRareRecovery = 100;
    public int superRareScore = 200;

    /// <summary>
    /// The number of items actually placed at stage start. It is used with itemsRemaining for the
    /// collected/total HUD text.
    /// </summary>
    private int totalItemsInStage;

    [Header("Goal Sequence Settings")]
    public Camera mainCamera;

    /// <summary>
    /// Set by GoodEnd. While true, Update walks the player into activeGoalT and IsEnd reports the
    /// stage as over. autoHopTimer counts the seconds since GoodEnd for that walk.
    /// </summary>
    private bool isGoalSequence = false;
    private Transform activeGoalT;
    private float autoHopTimer = 0f;

    [Header("Transition Settings")]
    public Image fadeOverlay;
    public float fadeDuration = 0.8f;

    [Header("Ground Settings")]
    [SerializeField] private Renderer groundRenderer;

    [Header("Skybox Settings")]
    [SerializeField] private Material[] stageSkyboxes;

    [Header("Dynamic Lighting Settings")]
    [SerializeField] private Light directionalLight;

    [Header("Dynamic Lighting Color Settings")]
    [SerializeField] private Color colorDay = Color.white;
    [SerializeField] private Color colorEvening = new Color(1f, 0.4f, 0.1f); // 夕方色（オレンジ）
    [SerializeField] private Color colorNight = new Color(0.2f, 0.3f, 0.6f); // 夜色（藍色）
    [SerializeField] private Color colorMorning = new Color(1f, 0.6f, 0.5f); // 朝色（サーモンピンク）

    [SerializeField] private float intensityDay = 1.0f;
    [SerializeField] private float intensityEvening = 0.7f;
    [SerializeField] private float intensityNight = 0.2f;
    [SerializeField] private float intensityMorning = 0.6f;

    [Header("Celebration Settings")]
    public int stageCelebrationInterval = 4;

    public GameObject fireworksPrefab;
    public AudioClip bgmCelebration;
    public AudioClip seMazeDrop;

    [Header("Maze Spawn Animation Settings")]
    public float dropHeight = 20f;
    public float dropDuration = 0.5f;
    public float maxRandomDelay = 1.0f;

    /// <summary>
    /// Transforms waiting to be lowered by the drop animation. CreateMazeObjects and SetupGoal add
    /// to it, and LoadAutoGame adds the restored goal. It is cleared at the start of CreateMazeData
    /// and LoadGame.
    /// </summary>
    private List<Transform> fallingObjects = new List<Transform>();

    public bool IsSettingOpen()
    {
        return isSettingOpen;
    }

    /// <summary>
    /// Sets up the session once per scene load. It hides the panels, seeds rnd, loads unlocked
    /// stages and high scores, and records the base UI scales. It then wires hover and click
    /// listeners, applies the slider volumes to the audio sources and starts the opening BGM. No
    /// stage is built here.
    /// </summary>
    void Start()
    {
        if (panel != null) panel.SetActive(false);
        if (gameOverPanel != null) gameOverPanel.SetActive(false);

        rnd = new System.Random(System.Environment.TickCount);
        if (hudPanelTMP != null) hudPanelTMP.SetActive(false);

        LoadSystemData();

        totalScore = 0;
        scoreAtStageStart = 0;
        isOpening = false;
        endFlg = true;

        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }

        if (menuButtonObj != null) menuBtnInitScale = menuButtonObj.transform.localScale;
        if (bgmSlider != null) bgmSliderInitScale = bgmSlider.transform.localScale;
        if (seSlider != null) seSliderInitScale = seSlider.transform.localScale;
        if (stageSelectButton != null) stageSelectBtnInitScale = stageSelectButton.transform.localScale;
        if (saveButton != null) saveBtnInitScale = saveButton.transform.localScale;
        if (loadButton != null) loadBtnInitScale = loadButton.transform.localScale;
        if (fullscreenButton != null) fullscreenBtnInitScale = fullscreenButton.transform.localScale;
        if (exitFullscreenButton != null) exitFullscreenBtnInitScale = exitFullscreenButton.transform.localScale;
        if (quitButton != null) quitBtnInitScale = quitButton.transform.localScale;
        if (stageSlider != null) stageSliderInitScale = stageSlider.transform.localScale;

        if (stageSelectStartButtonObj != null) stageStartBtnInitScale = stageSelectStartButtonObj.transform.localScale;

        if (retryButtonObj != null) gameOverRetryBtnInitScale = retryButtonObj.transform.localScale;
        if (titleReturnButtonObj != null) gameOverTitleBtnInitScale = titleReturnButtonObj.transform.localScale;

        // 各オブジェクトにホバー・ホバー解除イベントとクリックリスナーを登録
        if (menuButtonObj != null)
        {
            // Hover index -1 is kept for the MENU button; the settings items use 0 to 7, matching
            // selectedSliderIndex.
            AddHoverEvent(menuButtonObj, -1);
            Button btn = menuButtonObj.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(ToggleMenuPanel);
        }

        if (bgmSlider != null)
        {
            AddHoverEvent(bgmSlider.gameObject, 0);
            bgmSlider.onValueChanged.AddListener(OnBgmSliderDragged);
        }
        if (seSlider != null)
        {
            AddHoverEvent(seSlider.gameObject, 1);
            seSlider.onValueChanged.AddListener(OnSeSliderDragged);
        }
        if (fullscreenButton != null)
        {
            AddHoverEvent(fullscreenButton, 2);
            Button btn = fullscreenButton.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnFullscreenButtonClicked);
        }
        if (exitFullscreenButton != null)
        {
            AddHoverEvent(exitFullscreenButton, 3);
            Button btn = exitFullscreenButton.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnExitFullscreenButtonClicked);
        }
        if (stageSelectButton != null)
        {
            AddHoverEvent(stageSelectButton, 4);
            Button btn = stageSelectButton.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnStageSelectButtonClicked);
        }
        if (saveButton != null)
        {
            AddHoverEvent(saveButton, 5);
            Button btn = saveButton.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnSaveButtonClicked);
        }
        if (loadButton != null)
        {
            AddHoverEvent(loadButton, 6);
            Button btn = loadButton.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnLoadButtonClicked);
        }
        if (quitButton != null)
        {
            AddHoverEvent(quitButton, 7);
            Button btn = quitButton.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnQuitButtonClicked);
        }

        // ステージ選択UI用のイベント登録
        if (stageSlider != null)
        {
            // The stage slider and start button reuse hover indexes 0 and 1. The hover handler
            // tells them apart from the BGM and SE sliders by checking which panel flag is set.
            AddHoverEvent(stageSlider.gameObject, 0);
            stageSlider.onValueChanged.AddListener(OnStageSliderDragged);
        }

        if (stageSelectStartButtonObj != null)
        {
            AddHoverEvent(stageSelectStartButtonObj, 1);
            Button btn = stageSelectStartButtonObj.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnStageStartButtonClicked);
        }

        // ゲームオーバー用のイベント登録
        if (retryButtonObj != null)
        {
            // The game over buttons use 10 and 11, so the hover handler can map them to
            // gameOverSelectIndex 0 and 1.
            AddHoverEvent(retryButtonObj, 10);
            Button btn = retryButtonObj.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnGameOverRetryButtonClicked);
        }
        if (titleReturnButtonObj != null)
        {
            AddHoverEvent(titleReturnButtonObj, 11);
            Button btn = titleReturnButtonObj.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnGameOverTitleButtonClicked);
        }

        if (volumePanelBgClickObj != null)
        {
            Button btn = volumePanelBgClickObj.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnVolumePanelBgClicked);
        }

        // These first volumes apply the category factor but no per-track multiplier; PlayBGM at
        // the end of Start replaces the BGM volume with the full product. The SE volume is also
        // copied to the seSource of the player's PiyoKoroScript1, so its effects follow the SE
        // slider.
        if (bgmSlider != null) bgmSource.volume = bgmSlider.value * bgmCategoryFactor;
        if (seSlider != null)
        {
            float seVol = seSlider.value * seCategoryFactor;
            seSource.volume = seVol;
            if (player != null)
            {
                PiyoKoroScript1 psc = player.GetComponent<PiyoKoroScript1>();
                if (psc != null && psc.seSource != null) psc.seSource.volume = seVol;
            }
        }

        PlayBGM(bgmOpening, volBgmOpening);
    }

    /// <summary>
    /// Handles one input mode per frame, in priority order: the game over choice, then the MENU
    /// toggle and settings panel, then stage select, then the goal walk. Each menu branch returns
    /// early, so lower modes get no input while a panel is open.
    /// </summary>
    void Update()
    {
        // ゲームオーバー選択肢入力
        if (isGameOverSelection) { HandleGameOverControl(); return; }

        // メニュー・ボリュームパネルのキー受付
        if (Input.GetKeyDown(KeyCode.JoystickButton7)) ToggleMenuPanel();
        // The toggle is read before this check, so the same button both opens and closes the
        // settings panel.
        if (isSettingOpen) { HandleVolumeControl(); return; }
        if (isStageSelectOpen) { HandleStageSelectControl(); return; }

        // ゴールシーケンスの自動ホップ＆移動（キー入力を停止）
        if (isGoalSequence && activeGoalT != null && player != null)
        {
            // Scripted walk into the goal. The player waits 1.5 units in front of the goal for 1.2
            // s, then the target point slides forward 2 units per second while the player hops.
            // For example, at autoHopTimer 1.7, stepOffset is 1.0, so the target is 0.5 units
            // short of the goal's centre.
            autoHopTimer += Time.deltaTime;
            float WAIT_TIME = 1.2f; // ゴールへ進む前の静止時間

            // The goal's local up axis flattened onto the ground plane. It sets both the approach
            // line and the camera offset.
            Vector3 goalF = activeGoalT.up;
            goalF.y = 0;
            goalF.Normalize();

            // 目標地点：静止時間の後にゴールへ踏み出す
            float stepDelay = Mathf.Max(0f, autoHopTimer - WAIT_TIME);
            float stepOffset = stepDelay * 2.0f;
            Vector3 targetPos = activeGoalT.position - goalF * 1.5f + (goalF * stepOffset);

            // 水平移動
            Vector3 currentPos = player.transform.position;
            currentPos.y = 0f;
            targetPos.y = 0f;
            // Lerp with Time.deltaTime*5 covers a fraction of the remaining gap each frame, so the
            // player eases toward the moving target instead of snapping to it.
            Vector3 newHorizontal = Vector3.Lerp(currentPos, targetPos, Time.deltaTime * 5f);

            float arcHeight = 0f;
            if (autoHopTimer > WAIT_TIME)
            {
                float hopElapsed = autoHopTimer - WAIT_TIME;
                float hopDuration = 0.30f;
                // The hop height is |sin| of the hop time, with one arch every hopDuration, giving
                // one 0.6-unit arc every 0.3 s. At hopElapsed 0.15 the arc reaches its 0.6 peak.
                arcHeight = Mathf.Abs(Mathf.Sin(hopElapsed * (Mathf.PI / hopDuration))) * 0.6f;

                // The hop sound fires near the bottom of each arc. The isPlaying check stops it
                // restarting every frame while the arc stays under 0.05.
                if (arcHeight < 0.05f && !seSource.isPlaying && seHop != null)
                {
                    seSource.PlayOneShot(seHop, volHopMultiplier);
                }
            }

            // Height is set by hand to 0.9 plus the arc, because GoodEnd made the Rigidbody
            // kinematic and physics no longer moves the player.
            player.transform.position = new Vector3(newHorizontal.x, 0.9f + arcHeight, newHorizontal.z);

            if (goalF != Vector3.zero)
            {
                Quaternion targetRot = Quaternion.LookRotation(goalF);
                player.transform.rotation = Quaternion.Slerp(player.transform.rotation, targetRot, Time.deltaTime * 5f);
            }

            Vector3 playerPos = player.transform.position;
            playerPos.y = 0.9f;
            // The camera trails 4 units behind along the goal direction and 2.5 units up, aiming
            // just above the player. GoodEnd disabled the camera's other scripts, so this code
            // alone moves it.
            Vector3 camTargetPos = playerPos - goalF * 4f + Vector3.up * 2.5f;
            mainCamera.transform.position = Vector3.Lerp(mainCamera.transform.position, camTargetPos, Time.deltaTime * 3f);
            mainCamera.transform.LookAt(playerPos + Vector3.up * 0.5f);

            // From 1.0 s on, Open is called on the goal's door component every frame of the walk.
            if (autoHopTimer >= 1.0f)
            {
                GoalDoorScript door = activeGoalT.GetComponentInChildren<GoalDoorScript>();
                if (door != null) door.Open();
            }
            return;
        }
    }

    /// <summary>
    /// Builds and starts a stage. It stops BGM, turns fog off, handles the score for a retry, sets
    /// sky and light from the stage number, rebuilds the maze and its objects, refills power and
    /// autosaves, all before any animation. With isCelebration true no intro starts here;
    /// TransitionToNextStageRoutine then runs CelebrationRoutine, which does the drop and ReSet.
    /// </summary>
    public void StartStage(int stage, bool isCelebration = false)
    {
        isGoalSequence = false;
        // Stage select can start a stage while the settings menu has time paused, so the time
        // scale is restored here.
        Time.timeScale = 1.0f; // 念のため1に戻します

        // ステージ開始演出中はMENUボタンを非表示にする
        if (menuButtonObj != null) menuButtonObj.SetActive(false);

        if (mainCamera != null)
        {
            // Turns back on the camera scripts that GoodEnd switched off for the goal walk.
            var scripts = mainCamera.GetComponents<MonoBehaviour>();
            foreach (var s in scripts) s.enabled = true;
        }

        // --- 霧を完全に消去する（毎ステージ開始時にリセット） ---
        RenderSettings.fog = false;

        if (bgmSource != null) bgmSource.Stop();
        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }

        // Starting the same stage again counts as a retry. Example: stage 2 starts with 300, the
        // player reaches 450 and then restarts stage 2, so the score goes back to 300. Moving to
        // another stage instead records the current score as the new baseline.
        if (stage == currentStage)
        {
            totalScore = scoreAtStageStart;
        }
        else
        {
            scoreAtStageStart = totalScore;
        }
        currentStage = stage;

        endFlg = true;

        // --- スカイボックスの設定（ステージごとに循環） ---
        if (stageSkyboxes != null && stageSkyboxes.Length > 0)
        {
            // Skyboxes cycle by stage: with three assigned, stages 1, 4 and 7 use index 0, and
            // stage 5 uses index 1.
            int skyIndex = (stage - 1) % stageSkyboxes.Length;
            if (stageSkyboxes[skyIndex] != null)
            {
                RenderSettings.skybox = stageSkyboxes[skyIndex];
            }
        }

        // --- ライトの切り替えと影のデフォルト設定を適用 ---
        if (directionalLight != null)
        {
            // Light cycles every four stages: stage 1 day, 2 evening, 3 night, 4 morning, then
            // stage 5 is day again.
            int lightType = (stage - 1) % 4; // 4ステージ周期で循環

            if (lightType == 0) // 【昼】
            {
                directionalLight.transform.rotation = Quaternion.Euler(70f, 0f, 0f);
                directionalLight.color = colorDay;
                directionalLight.intensity = intensityDay;
                // 基本設定：ソフトシャドウを有効化
                directionalLight.shadows = LightShadows.Soft;
            }
            else if (lightType == 1) // 【夕方】
            {
                directionalLight.transform.rotation = Quaternion.Euler(20f, 90f, 0f);
                directionalLight.color = colorEvening;
                directionalLight.intensity = intensityEvening;
                // 基本設定：長くなる夕方らしい柔らかめのシャドウを有効化
                directionalLight.shadows = LightShadows.Soft;
            }
            else if (lightType == 2) // 【夜】
            {
                directionalLight.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
                directionalLight.color = colorNight;
                directionalLight.intensity = intensityNight;
                // 基本設定：夜は影を落とさない（None）
                directionalLight.shadows = LightShadows.None;
            }
            else if (lightType == 3) // 【朝】
            {
                directionalLight.transform.rotation = Quaternion.Euler(20f, 270f, 0f);
                directionalLight.color = colorMorning;
                directionalLight.intensity = intensityMorning;
                // 基本設定：朝日のシャドウを有効化
                directionalLight.shadows = LightShadows.Soft;
            }
        }
        // ---------------------------------------------------------

        ClearExistingMaze();
        // Runs after the clear, so the tag and name searches during this build find only new
        // objects. It sets itemsRemaining to the number of items actually placed, which the next
        // line turns into the stage total.
        CreateMazeData();

        totalItemsInStage = itemsRemaining;

        power = initialPower;
        if (powerSlider != null)
        {
            powerSlider.maxValue = initialPower;
            powerSlider.value = power;
        }

        UpdateHUD();
        // The autosave is taken here, before the drop animation, so it stores stage-start values
        // with the goal still raised by dropHeight. LoadAutoGame puts that goal back into the drop
        // animation, which lowers it again.
        AutoSaveGame();

        if (!isCelebration)
        {
            StartCoroutine(NormalStageStartSequence());
        }
    }

    public void ReSet()
    {
        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
        power = initialPower;
        endFlg = false;

        // ゲーム本編が始まったらMENUボタンを表示状態にする
        if (menuButtonObj != null) menuButtonObj.SetActive(true);
    }

    /// <summary>
    /// Generates the layout as a square bool grid (true = wall) and then places everything in the
    /// scene. Wall lines run along coordinates that are multiples of 4, leaving 3-cell-wide
    /// corridors between them. Rooms for spawns are the cells at 4k+2 in both axes.
    /// </summary>
    void CreateMazeData()
    {
        fallingObjects.Clear();

        int size = baseSize + (currentStage - 1) * sizeIncrement;
        // Example: size 7 gives mazew 29, wall lines at 0, 4, ..., 28 and room centres at 2, 6,
        // ..., 26.
        int mazew = size * 4 + 1;

        int enemyCount = baseEnemyCount + (currentStage - 1) * enemyCountIncrement;
        int itemCount = baseItemCount + (currentStage - 1) * itemCountIncrement;

        bool[,] data = new bool[mazew, mazew];

        for (int i = 0; i < mazew; i++)
        {
            for (int j = 0; j < mazew; j++)
            {
                // At first only the outer ring is wall. That ring is what stops every wall-growth
                // walk at the edge.
                data[i, j] = (i == 0 || i == mazew - 1 || j == 0 || j == mazew - 1);
            }
        }

        // Four unit steps. The index cnt % 4 picks one for each try, so the direction cycles as
        // cnt advances.
        int[,] dir = new int[,] { { 0, -1 }, { 0, 1 }, { -1, 0 }, { 1, 0 } };
        // Wall growth makes size*size tries, each picking an interior post whose coordinates are
        // multiples of 4 from 4 to 4*(size-1). An unused post becomes wall and extends one cell at
        // a time in its direction until it meets an existing wall; a used post is skipped. With
        // size 7 that is 49 tries over 36 posts.
        for (int cnt = 0; cnt < (mazew / 4) * (mazew / 4); cnt++)
        {
            int x = rnd.Next(1, (mazew / 4)) * 4;
            int y = rnd.Next(1, (mazew / 4)) * 4;

            if (!data[x, y])
            {
                int k = cnt % 4;
                data[x, y] = true;

                while (true)
                {
                    x += dir[k, 0];
                    y += dir[k, 1];

                    // The border ring is wall, so the walk meets data[x,y] == true before it can
                    // leave the grid. The bounds checks hold it inside in any case.
                    if (x < 0 || x >= mazew || y < 0 || y >= mazew || data[x, y])
                        break;

                    data[x, y] = true;
                }
            }
        }

        // Picks the side that gets the goal opening: 0 is the z=0 edge near x=2, 1 the z=mazew-1
        // edge near x=mazew-3, 2 the x=0 edge near z=mazew-3, and 3 the x=mazew-1 edge near z=2.
        // Each branch clears border cells around that spot. SetupGoal uses the same index for the
        // goal's position and facing.
        int wallDir = rnd.Next(4);
        int startM = 2;
        int endM = mazew - 3;

        if (wallDir == 0)
        {
            for (int m = startM - 1; m <= startM + 1; m++)
            {
                data[m, 0] = false;
                data[m, 1] = false;
                data[m, 2] = false;
            }
        }
        else if (wallDir == 1)
        {
            for (int m = endM - 1; m <= endM + 1; m++)
            {
                data[m, mazew - 1] = false;
                data[m, mazew - 2] = false;
                data[endM, m] = false;
            }
        }
        else if (wallDir == 2)
        {
            for (int m = endM - 1; m <= endM + 1; m++)
            {
                data[0, m] = false;
                data[1, m] = false;
                data[2, m] = false;
            }
        }
        else if (wallDir == 3)
        {
            for (int m = startM - 1; m <= startM + 1; m++)
            {
                data[mazew - 1, m] = false;
                data[mazew - 2, m] = false;
                data[endM, m] = false;
            }
        }
        currentMazeW = mazew;
        // The clone is taken before SetupItems marks item cells as true, so saved maze data holds
        // walls only.
        currentMazeData = (bool[,])data.Clone();

        int playerStartX = mazew / 2;
        int playerStartZ = playerStartX;

        int centerX = mazew / 2;
        int centerZ = centerX;

        bool found = false;

        // Searches squares of growing radius around the centre for the first free cell, scanning x
        // and then z. The centre is 2*size. For odd size such as 7 it is 14, which lies between
        // wall lines, so it is taken at dist 0. For even size such as 8 it is 16, a post position
        // that may be wall, so the search moves outward.
        for (int dist = 0; dist < mazew; dist++)
        {
            for (int x = centerX - dist; x <= centerX + dist; x++)
            {
                for (int z = centerZ - dist; z <= centerZ + dist; z++)
                {
                    if (x >= 0 && x < mazew && z >= 0 && z < mazew && !data[x, z])
                    {
                        playerStartX = x;
                        playerStartZ = z;
                        found = true;
                        break;
                    }
                }
                if (found) break;
            }
            if (found) break;
        }

        if (player != null)
        {
            // Physics is turned back on and velocity cleared, because GoodEnd left the Rigidbody
            // kinematic for the goal walk.
            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = false;
                rb.linearVelocity = Vector3.zero;
            }
            player.transform.position = new Vector3(playerStartX, 0.9f, playerStartZ);
        }

        // The ground is scaled to mazew/10.2, centred at (mazew-1)/2 (the midpoint of cells 0 to
        // mazew-1) and tiled mazew times. Example: mazew 29 gives a scale of about 2.84 and a
        // centre of 14.
        if (groundRenderer != null)
        {
            float mazeSize = mazew;
            float scaleXZ = mazeSize / 10.2f;
            groundRenderer.transform.localScale = new Vector3(scaleXZ, 1f, scaleXZ);

            float centerOffset = (mazeSize - 1f) / 2f;
            groundRenderer.transform.position = new Vector3(centerOffset, groundRenderer.transform.position.y, centerOffset);
            groundRenderer.material.mainTextureScale = new Vector2(mazeSize, mazeSize);
        }

        // Order matters. Walls come first, then the goal, whose transform enemies and items
        // measure against, then enemies. Items go last because they mark cells in data.
        CreateMazeObjects(data, mazew);
        activeGoalT = SetupGoal(mazew, wallDir);
        SetupEnemies(data, mazew, enemyCount, activeGoalT);
        itemsRemaining = SetupItems(data, mazew, size, itemCount, activeGoalT);
    }

    /// <summary>
    /// Places up to count items on random room centres and returns how many were placed; that
    /// return becomes itemsRemaining. Each used cell is set true in data so later tries skip it.
    /// The 500-try cap ends the loop when free rooms run out and gives a smaller count. Without
    /// itemPrefab it places nothing and returns 0.
    /// </summary>
    int SetupItems(bool[,] data, int mazeW, int size, int count, Transform goalT)
    {
        if (itemPrefab == null) return 0;

        int spawnedCount = 0;
        int attempts = 0;

        while (spawnedCount < count && attempts < 500)
        {
            attempts++;
            int x = rnd.Next(0, size) * 4 + 2;
            int z = rnd.Next(0, size) * 4 + 2;

            if (x < mazeW && z < mazeW && !data[x, z])
            {
                Vector3 itemPos = new Vector3(x, 0.8f, z);

                int center = mazeW / 2;
                // Keeps items off the rooms around the centre, where the player usually starts.
                // With mazew 29 the centre is 14; the nearest other room centres, 10 and 18, are 4
                // away, so only room (14,14) is excluded.
                if (Mathf.Abs(x - center) < 3 && Mathf.Abs(z - center) < 3)
                {
                    continue;
                }

                if (goalT != null && Vector3.Distance(itemPos, goalT.position) < enemySpawnMinDistance)
                {
                    continue;
                }

                // Marks the cell so a later try cannot place a second item on it. This grid is not
                // the saved copy.
                data[x, z] = true;

                GameObject prefabToSpawn = itemPrefab;
                int recovery = normalRecovery;
                int score = normalScore;
                Color itemColor = Color.green;
                int typeVal = 0;

                // One roll chooses the tier: super rare below superRareRate, then rare below the
                // sum of both rates, else normal. With the defaults, a roll of 3 is super rare, 17
                // is rare and 60 is normal.
                int roll = rnd.Next(100);
                if (roll < superRareRate)
                {
                    if (superRareItemPrefab != null) prefabToSpawn = superRareItemPrefab;
                    recovery = superRareRecovery;
                    score = superRareScore;
                    itemColor = new Color(1f, 0.84f, 0f);
                    typeVal = 2;
                }
                else if (roll < (superRareRate + rareRate))
                {
                    if (rareItemPrefab != null) prefabToSpawn = rareItemPrefab;
                    recovery = rareRecovery;
                    score = rareScore;
                    itemColor = Color.cyan;
                    typeVal = 1;
                }

                // The prefab's own rotation is kept. The "item" tag is what ClearExistingMaze and
                // the save code search for.
                GameObject it = Instantiate(prefabToSpawn, itemPos, prefabToSpawn.transform.rotation);
                it.tag = "item";

                ItemScript itSc = it.GetComponent<ItemScript>();
                if (itSc != null)
                {
                    itSc.Setup(recovery, score, itemColor, typeVal);
                }

                SphereCollider col = it.GetComponent<SphereCollider>();
                if (col != null)
                {
                    // A trigger collider reports overlaps instead of blocking movement.
                    col.isTrigger = true;
                }

                spawnedCount++;
            }
        }
        return spawnedCount;
    }

    /// <summary>
    /// Applies a pickup: heals up to initialPower, adds score and counts the item off. Example: at
    /// power 90, a rare pickup of 40 makes 130, which is capped to 100. itemsRemaining never drops
    /// below 0. Reaching 0 shows a completion message that hides itself after 2 s.
    /// </summary>
    public void AddItemEffect(int recoveryAmount, int scoreAmount)
    {
        power += recoveryAmount;
        totalScore += scoreAmount;

        if (power > initialPower)
        {
            power = initialPower;
        }

        itemsRemaining--;
        if (itemsRemaining < 0) itemsRemaining = 0;

        if (itemsRemaining == 0 && messageText != null)
        {
            messageText.gameObject.SetActive(true);
            messageText.text = "All Items Complete!";
            Invoke("HideCompleteMessage", 2.0f);
        }

        UpdateHUD();
    }

    /// <summary>
    /// Clears the text only if it still reads the completion message, so STAGE CLEAR or GAME OVER
    /// shown during the 2 s wait stays on screen.
    /// </summary>
    private void HideCompleteMessage()
    {
        if (messageText != null && messageText.text == "All Items Complete!")
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Spawns count enemies of the stage's prefab on random room centres away from the player start
    /// and the goal. Each gets the stage speed, turn speed and goal info. Enemies do not mark cells
    /// in data, and after 500 tries the loop stops with however many it placed.
    /// </summary>
    void SetupEnemies(bool[,] data, int mazeW, int count, Transform goalT)
    {
        GameObject currentPrefab = GetCurrentEnemyPrefab();
        if (currentPrefab == null) return;

        int size = baseSize + (currentStage - 1) * sizeIncrement;
        int spawned = 0;
        int attempts = 0;

        // Both branches overwrite this starting value; see the speed fields for worked numbers.
        float stageEnemySpeed = 2.0f;
        if (isHardMode)
        {
            stageEnemySpeed = hardEnemySpeed + (currentStage - 1) * hardSpeedIncrement;
        }
        else
        {
            stageEnemySpeed = baseEnemySpeed + (currentStage - 1) * enemySpeedIncrement;
        }

        while (spawned < count && attempts < 500)
        {
            attempts++;
            int x = rnd.Next(0, size) * 4 + 2;
            int z = rnd.Next(0, size) * 4 + 2;

            if (x < mazeW && z < mazeW && !data[x, z])
            {
                Vector3 enemyPos = new Vector3(x, 1.5f, z);

                // CreateMazeData has already moved the player to its start cell, so this keeps
                // spawns away from it. With the default 10, a room 8 cells away on both axes is
                // about 11.3 away and allowed; a room 8 away on one axis only is rejected.
                if (Vector3.Distance(enemyPos, player.transform.position) < enemySpawnMinDistance)
                {
                    continue;
                }

                if (goalT != null && Vector3.Distance(enemyPos, goalT.position) < enemySpawnMinDistance)
                {
                    continue;
                }

                GameObject en = Instantiate(currentPrefab, enemyPos, Quaternion.identity);
                en.name = "enemy";
                en.tag = "enemy";

                EnemyMoveScript emSc = en.GetComponent<EnemyMoveScript>();
                if (emSc != null)
                {
                    emSc.SetSpeed(stageEnemySpeed);
                    emSc.SetRotationSpeed(enemyRotationSpeed); // 旋回スピードを適用

                    if (goalT != null)
                    {
                        emSc.SetGoalInfo(goalT, enemyGoalAvoidanceDistance);
                    }
                }
                spawned++;
            }
        }
    }

    /// <summary>
    /// Places the goal on the opening picked by wallDir and returns its transform, or returns null
    /// without goalPrefab. For mazew 29 the four spots are (2,0,0), (26,0,28), (0,0,26) and
    /// (28,0,2). The goal spawns dropHeight higher and joins fallingObjects, so the drop animation
    /// lowers it.
    /// </summary>
    Transform SetupGoal(int mazeW, int wallDir)
    {
        float targetPos = 2;
        float targetPos2 = mazeW - 3;
        float targetY = 0.0f;

        Vector3[] goalPos = new Vector3[]
        {
            new Vector3(targetPos, targetY, 0.0f),
            new Vector3(targetPos2, targetY, mazeW - 1),
            new Vector3(0.0f, targetY, targetPos2),
            new Vector3(mazeW - 1, targetY, targetPos)
        };

        float rotY = 0;
        // Yaw applied on top of the prefab's own rotation: 0, 180, 90 and -90 for sides 0 to 3.
        if (wallDir == 0) rotY = 0;
        if (wallDir == 1) rotY = 180;
        if (wallDir == 2) rotY = 90;
        if (wallDir == 3) rotY = -90;

        if (goalPrefab != null)
        {
            Quaternion spawnRot = Quaternion.Euler(0f, rotY, 0f) * goalPrefab.transform.rotation;

            Vector3 startPos = goalPos[wallDir] + new Vector3(0, dropHeight, 0);
            GameObject gl = Instantiate(goalPrefab, startPos, spawnRot);
            // ClearExistingMaze, LoadAutoGame and both save methods find the goal by this name.
            gl.name = "goal";

            fallingObjects.Add(gl.transform);
            return gl.transform;
        }

        return null;
    }

    /// <summary>
    /// Turns each wall cell into a thin post. A short bar joins the post to a wall neighbour at +x
    /// or +z, so runs of wall cells become one continuous wall. Example: wall cells (4,4) and (5,4)
    /// give posts at x 4 and 5 and a 0.5-long bar at x 4.5. Each piece is parented to this object,
    /// tagged ob_wall, raised by dropHeight and added to fallingObjects.
    /// </summary>
    void CreateMazeObjects(bool[,] data, int mazeW)
    {
        float thickness = 0.5f;
        float height = 2.0f;

        // Grey fallback material, looked up by the URP Lit shader name. It is applied only to
        // primitive cubes when wallPrefab is missing.
        Material mazeMat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        mazeMat.color = Color.gray;

        for (int i = 0; i < mazeW; i++)
        {
            for (int j = 0; j < mazeW; j++)
            {
                if (data[i, j])
                {
                    GameObject v;
                    // The prefab is created at ground height, then a few lines below it is moved
                    // up by dropHeight. Only the raised position matters to the drop animation,
                    // which lowers it from there.
                    if (wallPrefab != null) v = Instantiate(wallPrefab, new Vector3(i, height / 2f, j), Quaternion.identity);
                    else v = GameObject.CreatePrimitive(PrimitiveType.Cube);

                    v.tag = "ob_wall";
                    v.transform.SetParent(this.transform);
                    v.transform.position = new Vector3(i, height / 2f + dropHeight, j);
                    v.transform.localScale = new Vector3(thickness, height, thickness);

                    if (wallPrefab == null) v.GetComponent<Renderer>().material = mazeMat;

                    BoxCollider boxCol = v.GetComponent<BoxCollider>();
                    if (boxCol != null)
                    {
                        // Size and centre are in the piece's local units. Before any parent
                        // scaling, a post scaled 0.5x2x0.5 gets a box 0.5 by 20 by 0.5 whose
                        // centre is 8 above the pivot, far taller than the visible 2-high wall.
                        boxCol.size = new Vector3(1f, 10f, 1f);
                        boxCol.center = new Vector3(0f, 4f, 0f);
                    }

                    fallingObjects.Add(v.transform);

                    if (i + 1 < mazeW && data[i + 1, j])
                    {
                        GameObject h;
                        // Bar to the +x neighbour: 0.5 long between the two posts, so together
                        // they close the gap along x.
                        if (wallPrefab != null) h = Instantiate(wallPrefab, new Vector3(i + 0.5f, height / 2f, j), Quaternion.identity);
                        else h = GameObject.CreatePrimitive(PrimitiveType.Cube);

                        h.tag = "ob_wall";
                        h.transform.SetParent(this.transform);
                        h.transform.position = new Vector3(i + 0.5f, height / 2f + dropHeight, j);
                        h.transform.localScale = new Vector3(1.0f - thickness, height, thickness);

                        if (wallPrefab == null) h.GetComponent<Renderer>().material = mazeMat;

                        BoxCollider boxColH = h.GetComponent<BoxCollider>();
                        if (boxColH != null)
                        {
                            boxColH.size = new Vector3(1f, 10f, 1f);
                            boxColH.center = new Vector3(0f, 4f, 0f);
                        }

                        fallingObjects.Add(h.transform);
                    }

                    if (j + 1 < mazeW && data[i, j + 1])
                    {
                        GameObject hz;
                        if (wallPrefab != null) hz = Instantiate(wallPrefab, new Vector3(i, height / 2f, j + 0.5f), Quaternion.identity);
                        else hz = GameObject.CreatePrimitive(PrimitiveType.Cube);

                        hz.tag = "ob_wall";
                        hz.transform.SetParent(this.transform);
                        hz.transform.position = new Vector3(i, height / 2f + dropHeight, j + 0.5f);
                        hz.transform.localScale = new Vector3(thickness, height, 1.0f - thickness);

                        if (wallPrefab == null) hz.GetComponent<Renderer>().material = mazeMat;

                        BoxCollider boxColV = hz.GetComponent<BoxCollider>();
                        if (boxColV != null)
                        {
                            boxColV.size = new Vector3(1f, 10f, 1f);
                            boxColV.center = new Vector3(0f, 4f, 0f);
                        }

                        fallingObjects.Add(hz.transform);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Removes the previous stage's objects. Enemies, items and the goal go through
    /// DestroyImmediate, so FindGameObjectsWithTag and Find("goal") later in the same frame do not
    /// return them. This matters to AutoSaveGame, which runs right after the rebuild in StartStage.
    /// </summary>
    void ClearExistingMaze()
    {
        GameObject[] walls = GameObject.FindGameObjectsWithTag("ob_wall");
        foreach (GameObject w in walls) Destroy(w);

        GameObject[] spheres = GameObject.FindGameObjectsWithTag("sphere");
        foreach (GameObject s in spheres) Destroy(s);

        GameObject[] enemies = GameObject.FindGameObjectsWithTag("enemy");
        foreach (GameObject e in enemies) DestroyImmediate(e);

        GameObject[] currentItems = GameObject.FindGameObjectsWithTag("item");
        foreach (GameObject it in currentItems) DestroyImmediate(it);

        GameObject goalObj = GameObject.Find("goal");
        if (goalObj != null) DestroyImmediate(goalObj);
    }

    /// <summary>
    /// Starts the clear sequence. It freezes player physics, disables the other camera scripts so
    /// Update can drive the camera, plays the clear sound and message, and schedules NextStage 5 s
    /// later. The isGoalSequence guard ignores repeat calls while the walk runs.
    /// </summary>
    public void GoodEnd()
    {
        if (isGoalSequence) return;

        isGoalSequence = true;
        autoHopTimer = 0f;

        if (mainCamera != null)
        {
            var scripts = mainCamera.GetComponents<MonoBehaviour>();
            foreach (var s in scripts)
            {
                // Skips this script in case it is attached to the camera itself.
                if (s != this) s.enabled = false;
            }
        }

        if (player != null)
        {
            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.linearVelocity = Vector3.zero;
                rb.isKinematic = true;
            }
        }

        if (bgmSource != null) bgmSource.Stop();
        if (seSource != null && seStageClear != null) seSource.PlayOneShot(seStageClear, volSeStageClear);
        if (messageText != null)
        {
            messageText.gameObject.SetActive(true);
            messageText.text = "STAGE CLEAR!";
        }

        Invoke("NextStage", 5.0f);
    }

    /// <summary>
    /// Ends the run when power runs out. It marks play as over, hides MENU and any message, stores
    /// a new high score, and starts GameOverSequenceRoutine. isGameOverSelection is set inside that
    /// routine after its 1.5 s wait.
    /// </summary>
    public void BadEnd()
    {
        // すでにゲームオーバー選択中なら二重実行を防ぐ
        if (isGameOverSelection) return;

        endFlg = true;

        // ゲームオーバー時はMENUボタンを非表示にする
        if (menuButtonObj != null) menuButtonObj.SetActive(false);

        // STAGE CLEARメッセージが残らないよう、文字設定を消しておく
        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }

        // ハイスコア保存処理
        CheckAndSaveHighScore();

        // ゲームオーバー演出コルーチンを開始
        StartCoroutine(GameOverSequenceRoutine());
    }

    /// <summary>
    /// The wait uses real time, so it lasts 1.5 s whatever the time scale. The routine then pauses
    /// the game with timeScale 0 and opens the Retry/Title choice; from then on Update sends input
    /// only to HandleGameOverControl.
    /// </summary>
    private IEnumerator GameOverSequenceRoutine()
    {
        // 1. パワーが0になった瞬間、まずリアルタイムで1.5秒待機
        yield return new WaitForSecondsRealtime(1.5f);

        // 2. 1.5秒待った後に、BGMをゲームオーバー用に切り替え
        PlayBGM(bgmGameOver, volBgmGameOver);

        // 3. ゲームの進行を静止
        Time.timeScale = 0f;

        // 4. 「GAME OVER」の文字とパネルを表示して選択画面を出す
        isGameOverSelection = true;
        gameOverSelectIndex = 0;

        if (messageText != null)
        {
            messageText.gameObject.SetActive(true);
            messageText.text = "GAME OVER";
        }

        if (gameOverPanel != null)
        {
            gameOverPanel.SetActive(true);
        }

        UpdateGameOverScale();
    }

    // --- ゲームオーバー画面のキー入出力制御 ---
    private void HandleGameOverControl()
    {
        // Reads menu input while time is paused: the vertical axis moves between the two buttons,
        // and confirm runs the chosen action.
        float vInput = Input.GetAxis("Vertical"); // Y軸（上下の十字キーや左スティック）

        // Unscaled time is needed because timeScale is 0 here; scaled deltaTime would never run
        // the timer out.
        if (inputTimer > 0f)
        {
            inputTimer -= Time.unscaledDeltaTime;
        }

        // 移動入力（スティックを倒した瞬間のみ1回発動＋カチッ音）
        if (inputTimer <= 0f && Mathf.Abs(vInput) > 0.5f)
        {
            // Down adds 1 and up subtracts 1, both modulo 2, so from Retry (0) either direction
            // gives Title (1). For example, (0 - 1 + 2) % 2 = 1.
            if (vInput < -0.5f) // 下入力
            {
                // Retry(0) -> Title(1) -> Retry(0)
                gameOverSelectIndex = (gameOverSelectIndex + 1) % 2;
            }
            else if (vInput > 0.5f) // 上入力
            {
                // Retry(0) <- Title(1) <- Retry(0)
                gameOverSelectIndex = (gameOverSelectIndex - 1 + 2) % 2;
            }

            UpdateGameOverScale();

            if (seSource != null && seMenuSelect != null)
            {
                seSource.PlayOneShot(seMenuSelect, 1f);
            }
            // Holding the stick gives one step every 0.2 s instead of one per frame.
            inputTimer = 0.2f;
        }

        // 決定ボタン（スペースキー、エンター、ゲームパッドのボタン0）
        if (Input.GetKeyDown(KeyCode.JoystickButton0) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return))
        {
            if (gameOverSelectIndex == 0)
            {
                ExecuteGameOverRetry();
            }
            else if (gameOverSelectIndex == 1)
            {
                ExecuteGameOverTitle();
            }
        }
    }

    // ゲームオーバー選択中のボタン拡大縮小管理
    private void UpdateGameOverScale()
    {
        // Retryボタン（インデックス 10）
        if (retryButtonObj != null)
        {
            // Both the selection values 0/1 and the hover codes 10/11 count as selected. The
            // chosen button is enlarged by 10% and tinted selectedColor, and the other is reset.
            retryButtonObj.transform.localScale = (gameOverSelectIndex == 10 || gameOverSelectIndex == 0)
                ? gameOverRetryBtnInitScale * 1.1f
                : gameOverRetryBtnInitScale;

            Image img = retryButtonObj.GetComponent<Image>();
            if (img != null) img.color = (gameOverSelectIndex == 10 || gameOverSelectIndex == 0) ? selectedColor : normalColor;
        }

        // Titleボタン（インデックス 11）
        if (titleReturnButtonObj != null)
        {
            titleReturnButtonObj.transform.localScale = (gameOverSelectIndex == 11 || gameOverSelectIndex == 1)
                ? gameOverTitleBtnInitScale * 1.1f
                : gameOverTitleBtnInitScale;

            Image img = titleReturnButtonObj.GetComponent<Image>();
            if (img != null) img.color = (gameOverSelectIndex == 11 || gameOverSelectIndex == 1) ? selectedColor : normalColor;
        }
    }

    // Retry（もう一度挑戦）の実行ロジック
    private void ExecuteGameOverRetry()
    {
        // Closes the choice and restarts from the autosave taken when the current stage began, so
        // the retry gets that stage's starting score, power and layout.
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);

        isGameOverSelection = false;
        if (gameOverPanel != null) gameOverPanel.SetActive(false);

        // STAGE 〇〇 の文字を共有の messageText に出す前に必ず消去しておく！
        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }

        LoadAutoGame(); // オートセーブデータから復元して再開
    }

    // Title（タイトルに戻る）の実行ロジック
    private void ExecuteGameOverTitle()
    {
        // Closes the choice and reloads the scene through ReturnToTitle, which also stores a new
        // high score first.
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);

        isGameOverSelection = false;
        if (gameOverPanel != null) gameOverPanel.SetActive(false);

        // STAGE 〇〇 の文字を共有の messageText に出す前に必ず消去しておく！
        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }

        ReturnToTitle(); // タイトル画面・オープニングへ戻る
    }

    // --- ゲームオーバー画面のUI直接クリック処理 ---
    private void OnGameOverRetryButtonClicked()
    {
        // Ignores clicks unless the game over choice is live, then syncs the highlight before
        // acting so the UI matches the action taken.
        if (!isGameOverSelection) return;
        gameOverSelectIndex = 0;
        UpdateGameOverScale();
        ExecuteGameOverRetry();
    }

    private void OnGameOverTitleButtonClicked()
    {
        if (!isGameOverSelection) return;
        gameOverSelectIndex = 1;
        UpdateGameOverScale();
        ExecuteGameOverTitle();
    }

    /// <summary>
    /// Rebuilds the current stage from the autosave file. It restores the counters, raises the
    /// walls, sets ground, sky and light, and recreates the goal, enemies and items at their saved
    /// positions. It then moves the player, resumes time and runs NormalStageStartSequence, which
    /// lowers walls and goal and calls ReSet. Without the file it returns after stopping BGM and
    /// removing the goal.
    /// </summary>
    void LoadAutoGame()
    {
        if (bgmSource != null) bgmSource.Stop();

        GameObject goalObj = GameObject.Find("goal");
        if (goalObj != null) Destroy(goalObj);

        string path = GetAutoSaveFilePath();
        if (!System.IO.File.Exists(path)) return;

        string json = System.IO.File.ReadAllText(path);
        SaveData data = JsonUtility.FromJson<SaveData>(json);

        ClearExistingMaze();

        currentStage = data.currentStage;
        totalScore = data.totalScore;
        scoreAtStageStart = data.scoreAtStageStart;
        power = data.power;
        itemsRemaining = data.itemsRemaining;
        totalItemsInStage = data.totalItemsInStage;

        currentMazeW = data.mazeW;
        // Unflattens in the same order the save used: with mazeW 29, cell (2,5) comes from index
        // 2*29 + 5 = 63.
        currentMazeData = new bool[currentMazeW, currentMazeW];
        int index = 0;
        for (int i = 0; i < currentMazeW; i++)
        {
            for (int j = 0; j < currentMazeW; j++)
            {
                currentMazeData[i, j] = data.mazeData[index++];
            }
        }

        CreateMazeObjects(currentMazeData, currentMazeW);

        if (groundRenderer != null)
        {
            float mazeSize = currentMazeW;
            float scaleXZ = mazeSize / 10.2f;
            groundRenderer.transform.localScale = new Vector3(scaleXZ, 1f, scaleXZ);
            float centerOffset = (mazeSize - 1f) / 2f;
            groundRenderer.transform.position = new Vector3(centerOffset, groundRenderer.transform.position.y, centerOffset);
            groundRenderer.material.mainTextureScale = new Vector2(mazeSize, mazeSize);
        }

        if (stageSkyboxes != null && stageSkyboxes.Length > 0)
        {
            int skyIndex = (currentStage - 1) % stageSkyboxes.Length;
            if (stageSkyboxes[skyIndex] != null)
            {
                RenderSettings.skybox = stageSkyboxes[skyIndex];
            }
        }

        // --- ライトの切り替えと影のデフォルト設定をオートセーブ読み込み時に適用 ---
        if (directionalLight != null)
        {
            int lightType = (currentStage - 1) % 4;

            if (lightType == 0) // 【昼】
            {
                directionalLight.transform.rotation = Quaternion.Euler(70f, 0f, 0f);
                directionalLight.color = colorDay;
                directionalLight.intensity = intensityDay;
                directionalLight.shadows = LightShadows.Soft;
            }
            else if (lightType == 1) // 【夕方】
            {
                directionalLight.transform.rotation = Quaternion.Euler(20f, 90f, 0f);
                directionalLight.color = colorEvening;
                directionalLight.intensity = intensityEvening;
                directionalLight.shadows = LightShadows.Soft;
            }
            else if (lightType == 2) // 【夜】
            {
                directionalLight.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
                directionalLight.color = colorNight;
                directionalLight.intensity = intensityNight;
                directionalLight.shadows = LightShadows.None;
            }
            else if (lightType == 3) // 【朝】
            {
                directionalLight.transform.rotation = Quaternion.Euler(20f, 270f, 0f);
                directionalLight.color = colorMorning;
                directionalLight.intensity = intensityMorning;
                directionalLight.shadows = LightShadows.Soft;
            }
        }
        // ---------------------------------------------------------

        if (goalPrefab != null)
        {
            Vector3 goalEuler = goalPrefab.transform.eulerAngles;
            // Pitch and roll come from the prefab and yaw from the save, which keeps the facing
            // SetupGoal gave the goal.
            Quaternion spawnRot = Quaternion.Euler(goalEuler.x, data.goalRotY, goalEuler.z);
            GameObject gl = Instantiate(goalPrefab, new Vector3(data.goalX, data.goalY, data.goalZ), spawnRot);
            gl.name = "goal";
            activeGoalT = gl.transform;
            fallingObjects.Add(gl.transform);
        }

        // Enemy speed is recomputed from the current mode and stage instead of being read from the
        // file.
        float stageEnemySpeed = isHardMode
            ? hardEnemySpeed + (currentStage - 1) * hardSpeedIncrement
            : baseEnemySpeed + (currentStage - 1) * enemySpeedIncrement;
        GameObject currentPrefab = GetCurrentEnemyPrefab();

        // With no enemy prefab no enemy can be made, so the loop stops at once.
        foreach (EnemySaveData e in data.enemies)
        {
            if (currentPrefab == null) break;
            GameObject en = Instantiate(currentPrefab, new Vector3(e.x, e.y, e.z), Quaternion.identity);
            en.name = "enemy";
            en.tag = "enemy";

            EnemyMoveScript emSc = en.GetComponent<EnemyMoveScript>();
            if (emSc != null)
            {
                emSc.SetSpeed(stageEnemySpeed);
                emSc.SetRotationSpeed(enemyRotationSpeed); // 旋回スピードを適用

                if (activeGoalT != null)
                {
                    emSc.SetGoalInfo(activeGoalT, enemyGoalAvoidanceDistance);
                }
            }
        }

        foreach (ItemSaveData it in data.items)
        {
            GameObject prefabToSpawn = itemPrefab;
            int recovery = normalRecovery;
            int score = normalScore;
            Color itemColor = Color.green;

            // Same tier mapping as SetupItems, with types 2 and 1 keeping the normal prefab when
            // the matching prefab is unassigned.
            if (it.type == 2)
            {
                if (superRareItemPrefab != null) prefabToSpawn = superRareItemPrefab;
                recovery = superRareRecovery;
                score = superRareScore;
                itemColor = new Color(1f, 0.84f, 0f);
            }
            else if (it.type == 1)
            {
                if (rareItemPrefab != null) prefabToSpawn = rareItemPrefab;
                recovery = rareRecovery;
                score = rareScore;
                itemColor = Color.cyan;
            }

            if (prefabToSpawn == null) continue;

            GameObject itm = Instantiate(prefabToSpawn, new Vector3(it.x, it.y, it.z), prefabToSpawn.transform.rotation);
            itm.tag = "item";

            ItemScript itemSc = itm.GetComponent<ItemScript>();
            if (itemSc != null)
            {
                itemSc.Setup(recovery, score, itemColor, it.type);
            }

            BoxCollider itmCol = itm.GetComponent<BoxCollider>();
            if (itmCol != null)
            {
                itmCol.isTrigger = true;
            }
        }

        if (player != null)
        {
            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = false;
                rb.linearVelocity = Vector3.zero;
            }
            player.transform.position = new Vector3(data.playerX, data.playerY, data.playerZ);
        }

        if (powerSlider != null) powerSlider.value = power;

        UpdateHUD();
        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
        isSettingOpen = false;
        if (volumePanel != null) volumePanel.SetActive(false);

        // オートロード復元完了時＆再開時にMENUボタンを表示状態に戻す
        if (menuButtonObj != null) menuButtonObj.SetActive(true);

        // Retry arrives here from the paused game over screen. Time is resumed before the intro
        // coroutine, whose waits use scaled time.
        Time.timeScale = 1f;
        StartCoroutine(NormalStageStartSequence());
    }

    /// <summary>
    /// Reloading the active scene resets every field to its scene values and runs Start again.
    /// timeScale is global and carries across scene loads, so it is reset first to avoid bringing a
    /// pause along.
    /// </summary>
    void ReturnToTitle()
    {
        CheckAndSaveHighScore();
        Time.timeScale = 1f;
        Scene scene = SceneManager.GetActiveScene();
        SceneManager.LoadScene(scene.name);
    }

    /// <summary>
    /// Invoked by GoodEnd after 5 s. It unlocks the next stage for the current mode when this clear
    /// reaches the stored maximum. Example: clearing stage 3 with maxStageEasy 3 sets it to 4 and
    /// writes the file, while replaying stage 2 changes nothing.
    /// </summary>
    void NextStage()
    {
        if (isHardMode)
        {
            if (currentStage >= maxStageHard)
            {
                maxStageHard = currentStage + 1;
                SaveSystemData();
            }
        }
        else
        {
            if (currentStage >= maxStageEasy)
            {
                maxStageEasy = currentStage + 1;
                SaveSystemData();
            }
        }

        bool doCelebration = false;
        // currentStage is still the cleared stage here, so with an interval of 4, clearing stages
        // 4, 8, 12 and so on triggers the celebration.
        if (stageCelebrationInterval > 0 && currentStage % stageCelebrationInterval == 0)
        {
            doCelebration = true;
        }

        StartCoroutine(TransitionToNextStageRoutine(currentStage + 1, doCelebration));
    }

    /// <summary>
    /// Fades to black, builds targetStage behind the overlay, then fades back. The fade-in counts
    /// unscaled time, so it moves even when stage select starts it while settings has time paused.
    /// StartStage sets timeScale back to 1 before the fade-out, which uses scaled time.
    /// </summary>
    private IEnumerator TransitionToNextStageRoutine(int targetStage, bool doCelebration = false)
    {
        if (fadeOverlay != null)
        {
            fadeOverlay.gameObject.SetActive(true);
        }

        float elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            // elapsed can pass fadeDuration on the last frame; Mathf.Lerp clamps the alpha to 1.
            elapsed += Time.unscaledDeltaTime;
            float alpha = elapsed / fadeDuration;
            if (fadeOverlay != null)
            {
                fadeOverlay.color = new Color(0f, 0f, 0f, Mathf.Lerp(0f, 1f, alpha));
            }
            yield return null;
        }

        StartStage(targetStage, doCelebration);

        elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            float alpha = elapsed / fadeDuration;
            if (fadeOverlay != null)
            {
                fadeOverlay.color = new Color(0f, 0f, 0f, Mathf.Lerp(1f, 0f, alpha));
            }
            yield return null;
        }

        if (fadeOverlay != null)
        {
            fadeOverlay.gameObject.SetActive(false);
        }

        // The celebration starts only once the overlay is hidden, so its message and fireworks are
        // visible.
        if (doCelebration)
        {
            StartCoroutine(CelebrationRoutine());
        }
    }
    /// <summary>
    /// Plays the celebration BGM at currentBgmMultiplier without calling PlayBGM, so the previous
    /// track's multiplier stays in use. It then sets off five fireworks around the player and waits
    /// for a confirm press. After that it runs the drop, shows the stage number, starts the stage
    /// BGM and calls ReSet 2 s later.
    /// </summary>
    private IEnumerator CelebrationRoutine()
    {
        if (bgmSource != null && bgmCelebration != null)
        {
            bgmSource.Stop();
            bgmSource.clip = bgmCelebration;
            bgmSource.loop = true;

            float currentBgmNormal = (bgmSlider != null) ? bgmSlider.value : 1f;
            bgmSource.volume = currentBgmNormal * currentBgmMultiplier * bgmCategoryFactor;

            bgmSource.Play();
        }

        List<GameObject> fireworksList = new List<GameObject>();
        if (fireworksPrefab != null && player != null)
        {
            Vector3 center = player.transform.position;
            Vector3 pos1 = center + new Vector3(0, 6, 0);    // 正面真上（少し高め）
            Vector3 pos2 = center + new Vector3(-2.5f, 5, 0); // 左前
            Vector3 pos3 = center + new Vector3(2.5f, 5, 0);  // 右前
            Vector3 pos4 = center + new Vector3(0, 5, 2.5f);  // 後ろ上
            Vector3 pos5 = center + new Vector3(0, 5, -2.5f); // 前上

            fireworksList.Add(Instantiate(fireworksPrefab, pos1, Quaternion.identity));
            fireworksList.Add(Instantiate(fireworksPrefab, pos2, Quaternion.identity));
            fireworksList.Add(Instantiate(fireworksPrefab, pos3, Quaternion.identity));
            fireworksList.Add(Instantiate(fireworksPrefab, pos4, Quaternion.identity));
            fireworksList.Add(Instantiate(fireworksPrefab, pos5, Quaternion.identity));
        }

        // currentStage is already the new stage, so currentStage-1 is the stage just cleared. With
        // interval 4, after clearing stage 8 the text reads "Cleared Stage 5 to 8".
        int currentStageIdx = currentStage - 1;
        int prevStageIdx = currentStageIdx - stageCelebrationInterval + 1;

        if (messageText != null)
        {
            messageText.gameObject.SetActive(true);
            messageText.text = $"<size=120%>CONGRATULATIONS!</size>\n" +
                               $"<size=80%>Cleared Stage {prevStageIdx} to {currentStageIdx}!</size>\n" +
                               $"<size=70%>Push A button</size>";
        }

        // Presses during this half second are not counted, because polling starts only after it.
        yield return new WaitForSeconds(0.5f);

        while (true)
        {
            // Checked every frame: gamepad button 0, Space, Enter, left click or a touch that has
            // just begun.
            if (Input.GetKeyDown(KeyCode.JoystickButton0) ||
                Input.GetKeyDown(KeyCode.Space) ||
                Input.GetKeyDown(KeyCode.Return) ||
                Input.GetMouseButtonDown(0) ||
                (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began))
            {
                if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
                break;
            }
            yield return null;
        }

        foreach (var fw in fireworksList)
        {
            if (fw != null) Destroy(fw);
        }

        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }

        if (bgmSource != null)
        {
            bgmSource.Stop();
        }

        // Waits for the drop to finish before the stage number appears.
        yield return StartCoroutine(AnimateMazeInRoutine());

        if (messageText != null)
        {
            messageText.gameObject.SetActive(true);
            messageText.text = "STAGE " + currentStage;
        }

        if (bgmSource != null && bgmPlaying != null)
        {
            PlayBGM(bgmPlaying, volBgmPlaying);
        }

        // ReSet is delayed 2 s so the STAGE message stays up; endFlg stays true until ReSet clears
        // it.
        Invoke("ReSet", 2.0f);
    }

    /// <summary>
    /// True while a stage is being built, after game over and during the goal walk.
    /// </summary>
    public bool IsEnd()
    {
        return endFlg || isGoalSequence;
    }

    /// <summary>
    /// Power may go below 0; any value at or under 0 calls BadEnd, whose guard ignores the call
    /// once the game over choice is showing.
    /// </summary>
    public void LossPower(int n)
    {
        power -= n;
        UpdateHUD();
        if (power <= 0) BadEnd();
    }

    /// <summary>
    /// Switches BGM and remembers the track's own volume. Final volume is slider × track volume ×
    /// category factor: slider 0.8 with the default 0.5 and 1 gives 0.4. Without a source or clip
    /// it does nothing.
    /// </summary>
    private void PlayBGM(AudioClip clip, float individualVolume)
    {
        if (bgmSource == null || clip == null) return;

        currentBgmMultiplier = individualVolume;

        bgmSource.Stop();
        bgmSource.clip = clip;
        bgmSource.loop = true;

        float currentBgmNormal = (bgmSlider != null) ? bgmSlider.value : 1f;
        bgmSource.volume = currentBgmNormal * currentBgmMultiplier * bgmCategoryFactor;

        bgmSource.Play();
    }

    /// <summary>
    /// Spawns the text 2 units above pos, so it appears over the object that caused it.
    /// </summary>
    public void ShowFloatingText(Vector3 pos, string text, Color color)
    {
        if (floatingTextPrefab == null) return;

        GameObject obj = Instantiate(floatingTextPrefab, pos + Vector3.up * 2.0f, Quaternion.identity);
        FloatingText ft = obj.GetComponent<FloatingText>();
        if (ft != null)
        {
            ft.Setup(text, color);
        }
    }

    /// <summary>
    /// Adds the defeat bonus, refreshes the HUD, and shows "+N point" in cyan rich text at the
    /// given spot.
    /// </summary>
    public void AddEnemyDefeatScore(Vector3 position)
    {
        totalScore += enemyDefeatScore;
        UpdateHUD();

        string scoreMsg = $"<color=#00FFFF>+{enemyDefeatScore}point</color>";
        ShowFloatingText(position, scoreMsg, Color.white);

        if (seSource != null && seEnemyDefeat != null)
        {
            seSource.PlayOneShot(seEnemyDefeat, volSeEnemyDefeat);
        }
    }

    /// <summary>
    /// Gamepad and keyboard control for the settings panel while time is paused. Up and down move
    /// the focus through 8 rows, left and right change the BGM or SE slider, and confirm runs rows
    /// 2 to 7.
    /// </summary>
    void HandleVolumeControl()
    {
        float vInput = Input.GetAxis("Vertical");
        float hInput = Input.GetAxis("Horizontal");

        if (inputTimer > 0f)
        {
            inputTimer -= Time.unscaledDeltaTime;
        }

        // UI要素数：BGM, SE, フルスクリーン, 解除, ステージ選択, SAVE, LOAD, QUIT (計8項目)
        if (inputTimer <= 0f && Mathf.Abs(vInput) > 0.5f)
        {
            if (vInput < -0.5f)
            {
                // Wraps around: down from QUIT (7) goes to BGM (0), and up from BGM goes to QUIT.
                selectedSliderIndex = (selectedSliderIndex + 1) % 8;
            }
            else if (vInput > 0.5f)
            {
                selectedSliderIndex = (selectedSliderIndex - 1 + 8) % 8;
            }

            UpdateSliderScale();

            if (seSource != null && seMenuSelect != null)
            {
                seSource.PlayOneShot(seMenuSelect, 1f);
            }
            inputTimer = 0.2f;
        }

        if (inputTimer <= 0f && Mathf.Abs(hInput) > 0.5f)
        {
            // Each step moves the slider by 0.05 and repeats every 0.05 s while held. Assigning
            // slider.value also fires onValueChanged, so the drag handler runs with the same
            // value. The slider keeps the value inside its range.
            float changeAmount = (hInput > 0f) ? 0.05f : -0.05f;

            if (selectedSliderIndex == 0) // BGM
            {
                if (bgmSlider != null)
                {
                    bgmSlider.value += changeAmount;
                    bgmSource.volume = bgmSlider.value * currentBgmMultiplier * bgmCategoryFactor;
                }
            }
            else if (selectedSliderIndex == 1) // SE
            {
                if (seSlider != null)
                {
                    seSlider.value += changeAmount;
                    float finalSeVol = seSlider.value * seCategoryFactor;
                    seSource.volume = finalSeVol;

                    if (player != null)
                    {
                        PiyoKoroScript1 pSc = player.GetComponent<PiyoKoroScript1>();
                        if (pSc != null && pSc.seSource != null)
                        {
                            pSc.seSource.volume = finalSeVol;
                        }
                    }

                    // The jump sound previews the new SE level and is skipped while another effect
                    // is still playing.
                    if (!seSource.isPlaying && seJumpForPreview != null)
                    {
                        seSource.PlayOneShot(seJumpForPreview, volJumpMultiplier);
                    }
                }
            }

            inputTimer = 0.05f;
        }

        // Only button 0 confirms here; rows 0 and 1 are sliders and have no confirm action.
        if (Input.GetKeyDown(KeyCode.JoystickButton0))
        {
            if (selectedSliderIndex == 2) // 全画面表示ボタンを押したとき
            {
                ExecuteFullscreenButton();
            }
            else if (selectedSliderIndex == 3) // 全画面解除ボタンを押したとき
            {
                ExecuteExitFullscreenButton();
            }
            else if (selectedSliderIndex == 4) // STAGE SELECT
            {
                ExecuteStageSelectButton();
            }
            else if (selectedSliderIndex == 5)
            {
                if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
                SaveGame();
            }
            else if (selectedSliderIndex == 6)
            {
                if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
                LoadGame();
            }
            else if (selectedSliderIndex == 7)
            {
                ExecuteQuitButton();
            }
        }
    }

    /// <summary>
    /// Highlights the focused settings row with 10% extra scale and selectedColor, and resets every
    /// other row. On sliders the colour goes to the first Image found on the slider object or its
    /// children.
    /// </summary>
    void UpdateSliderScale()
    {
        float expandRate = 1.1f;

        if (bgmSlider != null)
        {
            bgmSlider.transform.localScale = (selectedSliderIndex == 0) ? bgmSliderInitScale * expandRate : bgmSliderInitScale;

            Image handleImg = bgmSlider.GetComponentInChildren<Image>();
            if (handleImg != null) handleImg.color = (selectedSliderIndex == 0) ? selectedColor : normalColor;
        }

        if (seSlider != null)
        {
            seSlider.transform.localScale = (selectedSliderIndex == 1) ? seSliderInitScale * expandRate : seSliderInitScale;

            Image handleImg = seSlider.GetComponentInChildren<Image>();
            if (handleImg != null) handleImg.color = (selectedSliderIndex == 1) ? selectedColor : normalColor;
        }

        if (fullscreenButton != null)
        {
            fullscreenButton.transform.localScale = (selectedSliderIndex == 2) ? fullscreenBtnInitScale * expandRate : fullscreenBtnInitScale;

            Image btnImg = fullscreenButton.GetComponent<Image>();
            if (btnImg != null) btnImg.color = (selectedSliderIndex == 2) ? selectedColor : normalColor;
        }

        if (exitFullscreenButton != null)
        {
            exitFullscreenButton.transform.localScale = (selectedSliderIndex == 3) ? exitFullscreenBtnInitScale * expandRate : exitFullscreenBtnInitScale;

            Image btnImg = exitFullscreenButton.GetComponent<Image>();
            if (btnImg != null) btnImg.color = (selectedSliderIndex == 3) ? selectedColor : normalColor;
        }

        if (stageSelectButton != null)
        {
            stageSelectButton.transform.localScale = (selectedSliderIndex == 4) ? stageSelectBtnInitScale * expandRate : stageSelectBtnInitScale;

            Image btnImg = stageSelectButton.GetComponent<Image>();
            if (btnImg != null) btnImg.color = (selectedSliderIndex == 4) ? selectedColor : normalColor;
        }

        if (saveButton != null)
        {
            saveButton.transform.localScale = (selectedSliderIndex == 5) ? saveBtnInitScale * expandRate : saveBtnInitScale;

            Image btnImg = saveButton.GetComponent<Image>();
            if (btnImg != null) btnImg.color = (selectedSliderIndex == 5) ? selectedColor : normalColor;
        }

        if (loadButton != null)
        {
            loadButton.transform.localScale = (selectedSliderIndex == 6) ? loadBtnInitScale * expandRate : loadBtnInitScale;

            Image btnImg = loadButton.GetComponent<Image>();
            if (btnImg != null) btnImg.color = (selectedSliderIndex == 6) ? selectedColor : normalColor;
        }

        if (quitButton != null)
        {
            quitButton.transform.localScale = (selectedSliderIndex == 7) ? quitBtnInitScale * expandRate : quitBtnInitScale;

            Image btnImg = quitButton.GetComponent<Image>();
            if (btnImg != null) btnImg.color = (selectedSliderIndex == 7) ? selectedColor : normalColor;
        }
    }

    /// <summary>
    /// Redraws stage, score, power, item text and hearts from the current fields; it is called
    /// after changes to score, power or items.
    /// </summary>
    void UpdateHUD()
    {
        if (stageTextTMP != null)
        {
            string modeTag = isHardMode ? "[HARD] " : "[EASY] ";
            stageTextTMP.text = $"{modeTag}Stage: {currentStage}";
        }

        if (scoreTextTMP != null)
        {
            string modeLabel = isHardMode ? "(HARD)" : "(EASY)";
            // Shows the larger of the stored record and the running score, so a new record shows
            // on screen before CheckAndSaveHighScore saves it.
            int displayHighScore = isHardMode
                ? Mathf.Max(highScoreHard, totalScore)
                : Mathf.Max(highScoreEasy, totalScore);

            scoreTextTMP.text = $"Hi Score{modeLabel}: {displayHighScore.ToString("#,0")}\nScore{modeLabel}: {totalScore.ToString("#,0")}";
        }

        if (powerTextTMP != null) powerTextTMP.text = power + "%";
        if (itemsTextTMP != null)
        {
            // Example: 5 items with 2 left reads "Items: 3 / 5", and 0 left switches to the
            // Complete! text.
            if (itemsRemaining <= 0)
                itemsTextTMP.text = $"Items: {totalItemsInStage} / {totalItemsInStage} Complete!";
            else
                itemsTextTMP.text = $"Items: {totalItemsInStage - itemsRemaining} / {totalItemsInStage}";
        }
        if (powerSlider != null) powerSlider.value = power;

        // ハート表示（1個あたり20%、半分以上で満タン表示）
        if (heartImages != null && heartImages.Length == 5)
        {
            for (int i = 0; i < heartImages.Length; i++)
            {
                // Heart i is full from 20i+11 and half from 20i+1. At power 55, hearts 0-2 are
                // full (thresholds 11, 31, 51) and hearts 3-4 are empty. At 45, heart 2 is half
                // (41 ≤ 45 < 51).
                int fullThreshold = i * 20 + 11;
                int halfThreshold = i * 20 + 1;

                if (power >= fullThreshold)
                    heartImages[i].sprite = heart10;
                else if (power >= halfThreshold)
                    heartImages[i].sprite = heart05;
                else
                    heartImages[i].sprite = heart00;
            }
        }
    }

    /// <summary>
    /// Stage select input. Up and down switch between the slider (0) and the start button (1), left
    /// and right change the stage while the slider has focus, and confirm starts the stage while
    /// the button has focus.
    /// </summary>
    void HandleStageSelectControl()
    {
        float vInput = Input.GetAxis("Vertical");   // 上下キー
        float hInput = Input.GetAxis("Horizontal"); // 左右キー

        if (inputTimer > 0f)
        {
            inputTimer -= Time.unscaledDeltaTime;
        }

        // 上下入力：Slider(0) と Start Button(1) を切り替え
        if (inputTimer <= 0f && Mathf.Abs(vInput) > 0.5f)
        {
            if (vInput < -0.5f)
            {
                stageSelectIndex = (stageSelectIndex + 1) % 2;
            }
            else if (vInput > 0.5f)
            {
                stageSelectIndex = (stageSelectIndex - 1 + 2) % 2;
            }
            UpdateStageSelectScale();

            if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
            inputTimer = 0.2f;
        }

        // 左右入力：ステージ番号を加算・減算（Slider項目選択中）
        if (stageSelectIndex == 0 && inputTimer <= 0f && Mathf.Abs(hInput) > 0.5f)
        {
            // Keeps the pick within 1 and the unlocked maximum: with maxStageEasy 3, pressing
            // right at 3 leaves it at 3.
            int maxAllowed = isHardMode ? maxStageHard : maxStageEasy;

            if (hInput > 0.5f)
            {
                tempSelectedStage++;
                if (tempSelectedStage > maxAllowed) tempSelectedStage = maxAllowed;
            }
            else if (hInput < -0.5f)
            {
                tempSelectedStage--;
                if (tempSelectedStage < 1) tempSelectedStage = 1;
            }

            if (stageSlider != null) stageSlider.value = tempSelectedStage;
            if (stageValueTextTMP != null) stageValueTextTMP.text = tempSelectedStage.ToString();

            if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
            inputTimer = 0.15f;
        }

        // 決定ボタン（JoystickButton0：ゲームパッドの決定ボタン）
        if (Input.GetKeyDown(KeyCode.JoystickButton0))
        {
            if (stageSelectIndex == 1)
            {
                ExecuteStageStart();
            }
        }
    }

    /// <summary>
    /// Same highlight rule as the settings rows, applied to the two stage select controls.
    /// </summary>
    void UpdateStageSelectScale()
    {
        float expandRate = 1.1f;

        if (stageSlider != null)
        {
            stageSlider.transform.localScale = (stageSelectIndex == 0) ? stageSliderInitScale * expandRate : stageSliderInitScale;

            // スライダーのつまみ（HandleRect）の色をフォーカスに合わせて変更
            Image handleImg = stageSlider.GetComponentInChildren<Image>();
            if (handleImg != null) handleImg.color = (stageSelectIndex == 0) ? selectedColor : normalColor;
        }

        if (stageSelectStartButtonObj != null)
        {
            stageSelectStartButtonObj.transform.localScale = (stageSelectIndex == 1) ? stageStartBtnInitScale * expandRate : stageStartBtnInitScale;

            Image btnImg = stageSelectStartButtonObj.GetComponent<Image>();
            if (btnImg != null) btnImg.color = (stageSelectIndex == 1) ? selectedColor : normalColor;
        }
    }

    /// <summary>
    /// Manual save file, one per difficulty, placed one folder above Application.dataPath.
    /// </summary>
    private string GetSaveFilePath()
    {
        string modeSuffix = isHardMode ? "_hard" : "_easy";
        return Application.dataPath + "/../saveData" + modeSuffix + ".json";
    }

    /// <summary>
    /// Writes a snapshot of the stage as it stands: counters, the wall grid, the player, the goal
    /// and every object tagged enemy or item at its current position. It does nothing before the
    /// first stage is built, because currentMazeData is still null.
    /// </summary>
    void SaveGame()
    {
        if (currentMazeData == null) return;

        SaveData data = new SaveData();
        data.currentStage = currentStage;
        data.totalScore = totalScore;
        data.scoreAtStageStart = scoreAtStageStart;
        data.power = power;
        data.itemsRemaining = itemsRemaining;
        data.totalItemsInStage = totalItemsInStage;

        data.mazeW = currentMazeW;
        data.mazeData = new List<bool>();
        for (int i = 0; i < currentMazeW; i++)
        {
            for (int j = 0; j < currentMazeW; j++)
            {
                data.mazeData.Add(currentMazeData[i, j]);
            }
        }

        if (player != null)
        {
            data.playerX = player.transform.position.x;
            data.playerY = player.transform.position.y;
            data.playerZ = player.transform.position.z;
        }

        GameObject goalObj = GameObject.Find("goal");
        if (goalObj != null)
        {
            data.goalX = goalObj.transform.position.x;
            data.goalY = goalObj.transform.position.y;
            data.goalZ = goalObj.transform.position.z;
            data.goalRotY = goalObj.transform.eulerAngles.y;
        }

        data.enemies = new List<EnemySaveData>();
        GameObject[] enemies = GameObject.FindGameObjectsWithTag("enemy");
        foreach (GameObject en in enemies)
        {
            EnemySaveData edata = new EnemySaveData();
            edata.x = en.transform.position.x;
            edata.y = en.transform.position.y;
            edata.z = en.transform.position.z;
            data.enemies.Add(edata);
        }

        data.items = new List<ItemSaveData>();
        GameObject[] currentItems = GameObject.FindGameObjectsWithTag("item");
        foreach (GameObject it in currentItems)
        {
            ItemSaveData itData = new ItemSaveData();
            itData.x = it.transform.position.x;
            itData.y = it.transform.position.y;
            itData.z = it.transform.position.z;

            ItemScript itemSc = it.GetComponent<ItemScript>();
            if (itemSc != null)
            {
                // Items without an ItemScript are saved as type 0 and come back as normal items.
                itData.type = itemSc.itemType;
            }
            else
            {
                itData.type = 0;
            }
            data.items.Add(itData);
        }

        string json = JsonUtility.ToJson(data, true);
        System.IO.File.WriteAllText(GetSaveFilePath(), json);

        if (player != null)
        {
            ShowFloatingText(player.transform.position, "<color=#00FF00>SAVE SUCCESS!</color>", Color.white);
        }
    }

    /// <summary>
    /// Restores the manual save for the current mode straight into play. It rebuilds the stage like
    /// LoadAutoGame but skips the drop by lowering the walls itself, places the goal at its saved
    /// height, starts the stage BGM at once and clears endFlg here. Without a file it only shows
    /// "NO DATA".
    /// </summary>
    void LoadGame()
    {
        string path = GetSaveFilePath();
        if (!System.IO.File.Exists(path))
        {
            if (player != null)
            {
                ShowFloatingText(player.transform.position, "<color=#FF0000>NO DATA</color>", Color.white);
            }
            return;
        }

        string json = System.IO.File.ReadAllText(path);
        SaveData data = JsonUtility.FromJson<SaveData>(json);

        ClearExistingMaze();

        currentStage = data.currentStage;
        totalScore = data.totalScore;
        scoreAtStageStart = data.scoreAtStageStart;
        power = data.power;
        itemsRemaining = data.itemsRemaining;
        totalItemsInStage = data.totalItemsInStage;

        currentMazeW = data.mazeW;
        currentMazeData = new bool[currentMazeW, currentMazeW];
        int index = 0;
        for (int i = 0; i < currentMazeW; i++)
        {
            for (int j = 0; j < currentMazeW; j++)
            {
                currentMazeData[i, j] = data.mazeData[index++];
            }
        }

        // Cleared first, so the lowering loop below moves only the walls just created.
        fallingObjects.Clear();
        CreateMazeObjects(currentMazeData, currentMazeW);

        // 落下演出を行わないため、壁を最終位置に置く
        foreach (Transform t in fallingObjects)
        {
            if (t != null) t.position -= new Vector3(0, dropHeight, 0);
        }

        if (groundRenderer != null)
        {
            float mazeSize = currentMazeW;
            float scaleXZ = mazeSize / 10.2f;
            groundRenderer.transform.localScale = new Vector3(scaleXZ, 1f, scaleXZ);

            float centerOffset = (mazeSize - 1f) / 2f;
            groundRenderer.transform.position = new Vector3(centerOffset, groundRenderer.transform.position.y, centerOffset);
            groundRenderer.material.mainTextureScale = new Vector2(mazeSize, mazeSize);
        }

        if (stageSkyboxes != null && stageSkyboxes.Length > 0)
        {
            int skyIndex = (currentStage - 1) % stageSkyboxes.Length;
            if (stageSkyboxes[skyIndex] != null)
            {
                RenderSettings.skybox = stageSkyboxes[skyIndex];
            }
        }

        // --- ライトの切り替えと影のデフォルト設定を中断ロード時に適用 ---
        if (directionalLight != null)
        {
            int lightType = (currentStage - 1) % 4;

            if (lightType == 0) // 【昼】
            {
                directionalLight.transform.rotation = Quaternion.Euler(70f, 0f, 0f);
                directionalLight.color = colorDay;
                directionalLight.intensity = intensityDay;
                directionalLight.shadows = LightShadows.Soft;
            }
            else if (lightType == 1) // 【夕方】
            {
                directionalLight.transform.rotation = Quaternion.Euler(20f, 90f, 0f);
                directionalLight.color = colorEvening;
                directionalLight.intensity = intensityEvening;
                directionalLight.shadows = LightShadows.Soft;
            }
            else if (lightType == 2) // 【夜】
            {
                directionalLight.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
                directionalLight.color = colorNight;
                directionalLight.intensity = intensityNight;
                directionalLight.shadows = LightShadows.None;
            }
            else if (lightType == 3) // 【朝】
            {
                directionalLight.transform.rotation = Quaternion.Euler(20f, 270f, 0f);
                directionalLight.color = colorMorning;
                directionalLight.intensity = intensityMorning;
                directionalLight.shadows = LightShadows.Soft;
            }
        }
        // ---------------------------------------------------------

        if (goalPrefab != null)
        {
            Vector3 goalEuler = goalPrefab.transform.eulerAngles;
            Quaternion spawnRot = Quaternion.Euler(goalEuler.x, data.goalRotY, goalEuler.z);
            GameObject gl = Instantiate(goalPrefab, new Vector3(data.goalX, data.goalY, data.goalZ), spawnRot);
            gl.name = "goal";
            // The goal is placed at its saved height and not added to fallingObjects, because no
            // drop animation runs after a manual load.
            activeGoalT = gl.transform;
        }

        float stageEnemySpeed = isHardMode
            ? hardEnemySpeed + (currentStage - 1) * hardSpeedIncrement
            : baseEnemySpeed + (currentStage - 1) * enemySpeedIncrement;
        GameObject currentPrefab = GetCurrentEnemyPrefab();

        foreach (EnemySaveData e in data.enemies)
        {
            if (currentPrefab == null) break;
            GameObject en = Instantiate(currentPrefab, new Vector3(e.x, e.y, e.z), Quaternion.identity);
            en.name = "enemy";
            en.tag = "enemy";

            EnemyMoveScript emSc = en.GetComponent<EnemyMoveScript>();
            if (emSc != null)
            {
                emSc.SetSpeed(stageEnemySpeed);
                emSc.SetRotationSpeed(enemyRotationSpeed); // 旋回スピードを適用

                if (activeGoalT != null)
                {
                    emSc.SetGoalInfo(activeGoalT, enemyGoalAvoidanceDistance);
                }
            }
        }

        foreach (ItemSaveData it in data.items)
        {
            GameObject prefabToSpawn = itemPrefab;
            int recovery = normalRecovery;
            int score = normalScore;
            Color itemColor = Color.green;

            if (it.type == 2)
            {
                if (superRareItemPrefab != null) prefabToSpawn = superRareItemPrefab;
                recovery = superRareRecovery;
                score = superRareScore;
                itemColor = new Color(1f, 0.84f, 0f);
            }
            else if (it.type == 1)
            {
                if (rareItemPrefab != null) prefabToSpawn = rareItemPrefab;
                recovery = rareRecovery;
                score = rareScore;
                itemColor = Color.cyan;
            }

            if (prefabToSpawn == null) continue;

            GameObject itm = Instantiate(prefabToSpawn, new Vector3(it.x, it.y, it.z), prefabToSpawn.transform.rotation);
            itm.tag = "item";

            ItemScript itemSc = itm.GetComponent<ItemScript>();
            if (itemSc != null)
            {
                itemSc.Setup(recovery, score, itemColor, it.type);
            }

            BoxCollider itmCol = itm.GetComponent<BoxCollider>();
            if (itmCol != null)
            {
                itmCol.isTrigger = true;
            }
        }

        if (player != null)
        {
            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = false;
                rb.linearVelocity = Vector3.zero;
            }
            player.transform.position = new Vector3(data.playerX, data.playerY, data.playerZ);
        }

        UpdateHUD();

        if (bgmSource != null && bgmPlaying != null)
        {
            PlayBGM(bgmPlaying, volBgmPlaying);
        }

        isSettingOpen = false;
        if (volumePanel != null) volumePanel.SetActive(false);

        if (menuButtonObj != null) menuButtonObj.SetActive(true);

        // Loading is started from the paused settings panel, so time resumes here. endFlg is
        // cleared here as well, because no start sequence will call ReSet.
        Time.timeScale = 1f;
        endFlg = false;

        if (player != null)
        {
            ShowFloatingText(player.transform.position, "<color=#00FFFF>LOAD SUCCESS!</color>", Color.white);
        }
    }

    /// <summary>
    /// Autosave file, one per difficulty, kept apart from the manual save so autosaving at each
    /// stage start leaves the player's manual save untouched.
    /// </summary>
    private string GetAutoSaveFilePath()
    {
        string modeSuffix = isHardMode ? "_hard" : "_easy";
        return Application.dataPath + "/../autoSaveData" + modeSuffix + ".json";
    }

    /// <summary>
    /// Same snapshot as SaveGame, written to the autosave path. StartStage calls it right after
    /// building a stage, and game over Retry reads it back.
    /// </summary>
    void AutoSaveGame()
    {
        if (currentMazeData == null) return;

        SaveData data = new SaveData();
        data.currentStage = currentStage;
        data.totalScore = totalScore;
        data.scoreAtStageStart = scoreAtStageStart;
        data.power = power;
        data.itemsRemaining = itemsRemaining;
        data.totalItemsInStage = totalItemsInStage;

        data.mazeW = currentMazeW;
        data.mazeData = new List<bool>();
        for (int i = 0; i < currentMazeW; i++)
        {
            for (int j = 0; j < currentMazeW; j++)
            {
                data.mazeData.Add(currentMazeData[i, j]);
            }
        }

        if (player != null)
        {
            data.playerX = player.transform.position.x;
            data.playerY = player.transform.position.y;
            data.playerZ = player.transform.position.z;
        }

        GameObject goalObj = GameObject.Find("goal");
        if (goalObj != null)
        {
            data.goalX = goalObj.transform.position.x;
            data.goalY = goalObj.transform.position.y;
            data.goalZ = goalObj.transform.position.z;
            data.goalRotY = goalObj.transform.eulerAngles.y;
        }

        data.enemies = new List<EnemySaveData>();
        GameObject[] enemies = GameObject.FindGameObjectsWithTag("enemy");
        foreach (GameObject en in enemies)
        {
            EnemySaveData edata = new EnemySaveData();
            edata.x = en.transform.position.x;
            edata.y = en.transform.position.y;
            edata.z = en.transform.position.z;
            data.enemies.Add(edata);
        }

        data.items = new List<ItemSaveData>();
        GameObject[] currentItems = GameObject.FindGameObjectsWithTag("item");
        foreach (GameObject it in currentItems)
        {
            ItemSaveData itData = new ItemSaveData();
            itData.x = it.transform.position.x;
            itData.y = it.transform.position.y;
            itData.z = it.transform.position.z;

            ItemScript itemSc = it.GetComponent<ItemScript>();
            if (itemSc != null)
            {
                itData.type = itemSc.itemType;
            }
            else
            {
                itData.type = 0;
            }
            data.items.Add(itData);
        }

        string json = JsonUtility.ToJson(data, true);
        System.IO.File.WriteAllText(GetAutoSaveFilePath(), json);
    }

    /// <summary>
    /// Cycles through the enemy prefabs by stage: with 3 prefabs, stage 4 uses index 0. Returns
    /// null when none are assigned.
    /// </summary>
    GameObject GetCurrentEnemyPrefab()
    {
        if (enemyPrefabs == null || enemyPrefabs.Length == 0)
        {
            return null;
        }

        int index = (currentStage - 1) % enemyPrefabs.Length;
        return enemyPrefabs[index];
    }

    private string GetSystemDataFilePath()
    {
        return Application.dataPath + "/../systemData.json";
    }

    /// <summary>
    /// Overwrites systemData.json with both modes' unlocked stage and high score together.
    /// </summary>
    void SaveSystemData()
    {
        SystemData data = new SystemData();
        data.maxStageEasy = maxStageEasy;
        data.maxStageHard = maxStageHard;
        data.highScoreEasy = highScoreEasy;
        data.highScoreHard = highScoreHard;

        string json = JsonUtility.ToJson(data, true);
        System.IO.File.WriteAllText(GetSystemDataFilePath(), json);
    }

    /// <summary>
    /// A missing file leaves the field values: stage 1 unlocked and high score 0 for both modes.
    /// </summary>
    void LoadSystemData()
    {
        string path = GetSystemDataFilePath();
        if (System.IO.File.Exists(path))
        {
            string json = System.IO.File.ReadAllText(path);
            SystemData data = JsonUtility.FromJson<SystemData>(json);

            maxStageEasy = data.maxStageEasy;
            maxStageHard = data.maxStageHard;
            highScoreEasy = data.highScoreEasy;
            highScoreHard = data.highScoreHard;
        }
    }

    /// <summary>
    /// Called from BadEnd and ReturnToTitle. It writes the file only when the running score beats
    /// the record for the current mode.
    /// </summary>
    void CheckAndSaveHighScore()
    {
        bool scoreUpdated = false;

        if (isHardMode)
        {
            if (totalScore > highScoreHard)
            {
                highScoreHard = totalScore;
                scoreUpdated = true;
            }
        }
        else
        {
            if (totalScore > highScoreEasy)
            {
                highScoreEasy = totalScore;
                scoreUpdated = true;
            }
        }

        if (scoreUpdated)
        {
            SaveSystemData();
        }
    }

    /// <summary>
    /// Stage intro. It waits for any fade to clear, shows "STAGE n", lowers the maze, hides the
    /// text, starts the stage BGM and finally calls ReSet, which clears endFlg and shows MENU. Its
    /// waits use scaled time, so it advances only while time runs.
    /// </summary>
    private IEnumerator NormalStageStartSequence()
    {
        // フェードがまだ開けていなければ、見えなくなるまで待つ
        if (fadeOverlay != null)
        {
            // When started from TransitionToNextStageRoutine the overlay is still fully dark, so
            // this loop holds the message and drop until the fade-out is almost done.
            while (fadeOverlay.gameObject.activeSelf && fadeOverlay.color.a > 0.01f)
            {
                yield return null;
            }
        }

        yield return new WaitForSeconds(0.1f);

        if (messageText != null)
        {
            messageText.gameObject.SetActive(true);
            messageText.text = "STAGE " + currentStage;
        }

        yield return new WaitForSeconds(0.5f);

        // 迷路を並べ始め
        yield return StartCoroutine(AnimateMazeInRoutine());

        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }

        if (bgmSource != null && bgmPlaying != null)
        {
            PlayBGM(bgmPlaying, volBgmPlaying);
        }

        // 演出が終わって完全に初期化された後に操作を開始 ---
        ReSet();
    }

    /// <summary>
    /// 迷路のオブジェクトを上空からドスンと落とす演出コルーチン
    /// </summary>
    private IEnumerator AnimateMazeInRoutine()
    {
        // Each object falls from its current position to dropHeight below it, so callers must have
        // raised the objects first.
        int count = fallingObjects.Count;
        if (count == 0) yield break;

        Vector3[] targetPositions = new Vector3[count];
        float[] delays = new float[count];
        bool[] hasLanded = new bool[count]; // 着地済みフラグ

        for (int i = 0; i < count; i++)
        {
            if (fallingObjects[i] != null)
            {
                targetPositions[i] = fallingObjects[i].position - new Vector3(0, dropHeight, 0);
                // Each object gets its own random start delay, so the pieces land one after
                // another instead of all at once.
                delays[i] = Random.Range(0f, maxRandomDelay);
                hasLanded[i] = false;
            }
        }

        float elapsed = 0f;
        // With the defaults the loop runs 1.0 + 0.5 = 1.5 s, long enough for the latest starter to
        // land.
        float totalTime = maxRandomDelay + dropDuration;

        // --- 音の再生間隔制御用の変数 ---
        float soundCooldownTimer = 0f;
        float soundInterval = 0.1f; // 0.1秒（100ミリ秒）の再生間隔を設定
        // ------------------------------------

        while (elapsed < totalTime)
        {
            elapsed += Time.deltaTime;

            // 音のクールダウンタイマーを減らす
            if (soundCooldownTimer > 0f)
            {
                soundCooldownTimer -= Time.deltaTime;
            }

            for (int i = 0; i < count; i++)
            {
                if (fallingObjects[i] == null) continue;

                float objTime = elapsed - delays[i];
                if (objTime < 0f) continue; // まだ待機時間中

                // Squaring t makes the fall speed up like gravity. Example: with delay 0.3 and
                // dropDuration 0.5, at elapsed 0.55, t is 0.5 and the eased value 0.25, so the
                // object is 5 of 20 units down.
                float t = objTime / dropDuration;
                if (t >= 1.0f)
                {
                    t = 1.0f;
                    if (!hasLanded[i])
                    {
                        hasLanded[i] = true;

                        // --- 着地音の音割れ防止＆間引き ---
                        if (soundCooldownTimer <= 0f)
                        {
                            if (seSource != null && seMazeDrop != null)
                            {
                                // Landing volume follows the SE slider and category factor, scaled
                                // by 0.8; without an SE slider it is 0.8.
                                float dropVol = (seSlider != null) ? seSlider.value * seCategoryFactor * 0.8f : 0.8f;
                                // 着地した瞬間に音を鳴らす (0.8f)
                                seSource.PlayOneShot(seMazeDrop, dropVol);
                            }
                            soundCooldownTimer = soundInterval; // 次の音を鳴らせるまで 0.1秒 待機させる
                        }
                        // ----------------------
                    }
                }

                float easedT = t * t;

                // 座標を計算・設定
                Vector3 startPos = targetPositions[i] + new Vector3(0, dropHeight, 0);
                fallingObjects[i].position = Vector3.Lerp(startPos, targetPositions[i], easedT);
            }
            yield return null;
        }

        // 最後に念のためすべて正確な位置にセット
        for (int i = 0; i < count; i++)
        {
            if (fallingObjects[i] != null)
            {
                fallingObjects[i].position = targetPositions[i];
            }
        }
    }

    // --- ホバー用イベントトリガーを設定するヘルパーメソッド ---
    private void AddHoverEvent(GameObject obj, int index)
    {
        // Adds PointerEnter and PointerExit entries to obj, adding an EventTrigger when none
        // exists. Enter on index -1 highlights MENU; other indexes move the focus of whichever
        // menu is open, so hovering and stick navigation share one selection. Exit only undoes the
        // MENU highlight, so other rows stay highlighted until the focus moves.
        EventTrigger trigger = obj.GetComponent<EventTrigger>();
        if (trigger == null)
        {
            trigger = obj.AddComponent<EventTrigger>();
        }

        // ホバー（OnPointerEnter）時：拡大
        EventTrigger.Entry entryEnter = new EventTrigger.Entry();
        entryEnter.eventID = EventTriggerType.PointerEnter;
        entryEnter.callback.AddListener((data) => {
            if (index == -1)
            {
                if (menuButtonObj != null)
                {
                    menuButtonObj.transform.localScale = menuBtnInitScale * 1.1f;
                    Image img = menuButtonObj.GetComponent<Image>();
                    if (img != null) img.color = selectedColor;
                }
            }
            else
            {
                if (isGameOverSelection)
                {
                    // ゲームオーバー画面は RetryなのでindexはRetryボタンの10
                    int realIdx = (index == 10) ? 0 : 1;
                    // The click sound plays only when the focus actually changes, so resting the
                    // pointer on the focused button stays silent.
                    if (gameOverSelectIndex != realIdx && seSource != null && seMenuSelect != null)
                    {
                        seSource.PlayOneShot(seMenuSelect, 1f);
                    }
                    gameOverSelectIndex = realIdx;
                    UpdateGameOverScale();
                    return; // ゲームオーバー時はここでホバー処理を終了
                }

                // Hovering over settings or stage select controls does nothing while neither panel
                // is open.
                if (!isSettingOpen && !isStageSelectOpen) return;

                if (isStageSelectOpen && stageSelectIndex != index)
                {
                    if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
                }
                else if (isSettingOpen && selectedSliderIndex != index)
                {
                    if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
                }

                // Stage select is checked first, so the shared indexes 0 and 1 go to the stage
                // controls while that panel is up.
                if (isStageSelectOpen)
                {
                    stageSelectIndex = index;
                    UpdateStageSelectScale();
                }
                else
                {
                    selectedSliderIndex = index;
                    UpdateSliderScale();
                }
            }
        });

        // ホバー解除（OnPointerExit）時：元スケールに戻す
        EventTrigger.Entry entryExit = new EventTrigger.Entry();
        entryExit.eventID = EventTriggerType.PointerExit;
        entryExit.callback.AddListener((data) => {
            if (index == -1)
            {
                if (menuButtonObj != null)
                {
                    menuButtonObj.transform.localScale = menuBtnInitScale;
                    Image img = menuButtonObj.GetComponent<Image>();
                    if (img != null) img.color = normalColor;
                }
            }
        });

        trigger.triggers.Add(entryEnter);
        trigger.triggers.Add(entryExit);
    }

    // --- スライダー操作時のイベントハンドラ ---
    private void OnBgmSliderDragged(float value)
    {
        // Ignored while the panel is closed. Otherwise it moves the focus to the BGM row and
        // applies slider × track multiplier × category factor.
        if (!isSettingOpen) return;
        selectedSliderIndex = 0;
        UpdateSliderScale();
        bgmSource.volume = value * currentBgmMultiplier * bgmCategoryFactor;
    }

    private void OnSeSliderDragged(float value)
    {
        // Same as the BGM handler, and it also copies the volume to the player's PiyoKoroScript1
        // source.
        if (!isSettingOpen) return;
        selectedSliderIndex = 1;
        UpdateSliderScale();
        float finalSeVol = value * seCategoryFactor;
        seSource.volume = finalSeVol;

        if (player != null)
        {
            PiyoKoroScript1 psc = player.GetComponent<PiyoKoroScript1>();
            if (psc != null && psc.seSource != null)
            {
                psc.seSource.volume = finalSeVol;
            }
        }
    }

    // --- ステージ選択（ゲームパッドUI）クリックハンドラ ---
    private void OnStageSelectButtonClicked()
    {
        if (!isSettingOpen) return;
        // Each click handler first moves the focus to its own row so the highlight matches, then
        // runs the same action that button 0 triggers from HandleVolumeControl.
        selectedSliderIndex = 4;
        UpdateSliderScale();
        ExecuteStageSelectButton();
    }

    // セーブ・ロードのクリックハンドラ
    private void OnSaveButtonClicked()
    {
        if (!isSettingOpen) return;
        selectedSliderIndex = 5;
        UpdateSliderScale();
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        SaveGame();
    }

    private void OnLoadButtonClicked()
    {
        if (!isSettingOpen) return;
        selectedSliderIndex = 6;
        UpdateSliderScale();
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        LoadGame();
    }

    private void OnQuitButtonClicked()
    {
        if (!isSettingOpen) return;
        selectedSliderIndex = 7;
        UpdateSliderScale();
        ExecuteQuitButton();
    }

    // フルスクリーンボタン
    private void OnFullscreenButtonClicked()
    {
        if (!isSettingOpen) return;
        selectedSliderIndex = 2;
        UpdateSliderScale();
        ExecuteFullscreenButton();
    }

    // フルスクリーン解除ボタン
    private void OnExitFullscreenButtonClicked()
    {
        if (!isSettingOpen) return;
        selectedSliderIndex = 3;
        UpdateSliderScale();
        ExecuteExitFullscreenButton();
    }

    // スクリーン操作の実行ロジック
    private void ExecuteFullscreenButton()
    {
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        // Switches Unity's Screen.fullScreen flag; the exit button sets it back to windowed.
        Screen.fullScreen = true; // 全画面表示
    }

    private void ExecuteExitFullscreenButton()
    {
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        Screen.fullScreen = false; // ウィンドウ表示へ戻す
    }

    // 個別の実行メソッド
    private void ExecuteStageSelectButton()
    {
        // Swaps the settings panel for stage select without touching timeScale, so time stays
        // paused until a stage starts or MENU closes the panel. The pick starts at the current
        // stage, clamped to 1 and the unlocked maximum; before any stage, currentStage is 0 and
        // Mathf.Max makes it 1.
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);

        isSettingOpen = false;
        if (volumePanel != null) volumePanel.SetActive(false);

        isStageSelectOpen = true;
        if (stageSelectPanel != null) stageSelectPanel.SetActive(true);

        int maxAllowed = isHardMode ? maxStageHard : maxStageEasy;
        tempSelectedStage = Mathf.Max(1, currentStage);
        if (tempSelectedStage > maxAllowed) tempSelectedStage = maxAllowed;

        if (stageSlider != null)
        {
            stageSlider.minValue = 1f;
            stageSlider.maxValue = maxAllowed;
            stageSlider.value = tempSelectedStage;
        }
        if (stageValueTextTMP != null) stageValueTextTMP.text = tempSelectedStage.ToString();

        stageSelectIndex = 0;
        UpdateStageSelectScale();
    }

    private void ExecuteQuitButton()
    {
        // Closes settings and reloads the scene through ReturnToTitle, which stores any new high
        // score first.
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        isSettingOpen = false;
        if (volumePanel != null) volumePanel.SetActive(false);
        Time.timeScale = 1f;
        ReturnToTitle();
    }

    // --- メニュー開閉制御 ---
    private void ToggleMenuPanel()
    {
        // With stage select open, this closes it and resumes play instead of going back to
        // settings. Otherwise it flips the settings panel, pausing time and hiding the MENU button
        // while the panel is open and undoing both when it closes.
        if (seSource != null && seMenuSelect != null)
        {
            seSource.PlayOneShot(seMenuSelect, 1f);
        }

        if (isStageSelectOpen)
        {
            isStageSelectOpen = false;
            Time.timeScale = 1f;
            if (stageSelectPanel != null) stageSelectPanel.SetActive(false);

            if (menuButtonObj != null) menuButtonObj.SetActive(true);
        }
        else
        {
            isSettingOpen = !isSettingOpen;
            Time.timeScale = isSettingOpen ? 0f : 1f;
            if (volumePanel != null)
            {
                volumePanel.SetActive(isSettingOpen);
                if (isSettingOpen) UpdateSliderScale();
            }
            if (menuButtonObj != null) menuButtonObj.SetActive(!isSettingOpen);
        }
    }

    private void OnVolumePanelBgClicked()
    {
        // Clicking the panel background closes whichever menu is open, and does nothing when none
        // is.
        if (!isSettingOpen && !isStageSelectOpen) return;
        ToggleMenuPanel();
    }

    #region Stage Select UI functions
    private void OnStageSliderDragged(float value)
    {
        if (!isStageSelectOpen) return;
        stageSelectIndex = 0;
        UpdateStageSelectScale();
        // The slider value is a float, so it is rounded to a whole stage number.
        tempSelectedStage = Mathf.RoundToInt(value);
        if (stageValueTextTMP != null) stageValueTextTMP.text = tempSelectedStage.ToString();
    }

    private void OnStageStartButtonClicked()
    {
        if (!isStageSelectOpen) return;
        stageSelectIndex = 1;
        UpdateStageSelectScale();
        ExecuteStageStart();
    }

    private void ExecuteStageStart()
    {
        // Closes stage select and fades to the chosen stage. StartStage treats a pick equal to
        // currentStage as a retry and restores that stage's starting score.
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        isStageSelectOpen = false;
        if (stageSelectPanel != null) stageSelectPanel.SetActive(false);
        StartCoroutine(TransitionToNextStageRoutine(tempSelectedStage, false));
    }
    #endregion
}
