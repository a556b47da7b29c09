/*
 * Dodging game. Each frame the sprite is pushed along x away from objectToAvoid, or from the
 * mouse, with a push that grows over time. A trigger hit hides it, plays hitSound and appends the
 * survival time to historyText. After restartWait seconds, Reset starts a new round. Time spent
 * while StatusAlert reports a pause is left out of the shown timer.
 */
using UnityEngine;
using UnityEngine.UI;

public class MiniGameAvoid : MonoBehaviour {

    // reference the timer text

    public Text timerText;
    public Text historyText;


    public Transform objectToAvoid;
    
    public Collider2D leftCollider;
    public Collider2D rightCollider;

    public float moveAmount;
    /// <summary>
    /// Inspector start values are saved so Reset can restore them each round.
    /// </summary>
    float moveAmountStart;
    
    public float moveAmountChange;
    float moveAmountChangeStart;
    
    public float moveAmountChangeMin;
    public float moveAmountChangeDecay;
    
    public bool useObjectToAvoid = true;
    
    public float moveMin = 0.01f;
    public float moveMinMax = 0.5f;
    public float moveMinChange = 0.05f;

    
    float restartTimer;
    float startX;
    bool enableMovement;
    float startTime;
    float pauseTime;
    
    public float restartWait = 2;
    
    SpriteRenderer spriteRenderer;

    public AudioSource hitSound;
    Vector3 startLocation;
    
    // Use this for initialization 
    void Start () 
    {
	startLocation = transform.position;
        startX = transform.position.x;

        spriteRenderer = GetComponent<SpriteRenderer>();

        moveAmountStart = moveAmount;
        moveAmountChangeStart = moveAmountChange;

        Reset();
    }
    
    void Reset()
    {
        startTime = Time.time;
        pauseTime = 0;

        restartTimer = 0;
        
        // Each round moveMin starts at 0, not its inspector value, and then grows toward
        // moveMinMax.
        moveMin = 0;
        moveAmount = moveAmountStart;
        moveAmountChange = moveAmountChangeStart;
        
        transform.position = startLocation + new Vector3(0, 0, 0);
        spriteRenderer.enabled = true;
        timerText.text = "";
    }
    
    // Update is called once per frame 
    void Update () 
    {
        // enableMovement starts false, so even the first round begins only after restartWait
        // seconds.
        if(!enableMovement)
        {
            restartTimer += Time.deltaTime;
            if(restartTimer >= restartWait)
            {
                enableMovement = true;
                Reset();
            }
        }
        
        Vector3 mousePos = Input.mousePosition;
        mousePos.z = transform.position.z; // The distance between the camera and object 

        {
            mousePos = Camera.main.ScreenToWorldPoint(mousePos); 
        }        

        bool isPaused = false;


        // A result of -1 means paused. Paused seconds are added up and subtracted from the timer.
        if(StatusAlert.GetStatusAsPausing(StatusAlert.StatusIgnoreFlags.None) == -1)
        {
            isPaused = true;
            
            pauseTime += Time.deltaTime;
        }

        
        if(!isPaused && enableMovement)
        {
            timerText.text = string.Format("{0:0.00}", (Time.time-startTime)-pauseTime);
                
            // The push strength grows by moveAmountChange per second. That rate decays by
            // moveAmountChangeDecay down to moveAmountChangeMin, so growth is fast early and
            // steady later.
            moveAmount += moveAmountChange * Time.deltaTime;
            
            moveMin += (moveMinChange*moveAmountChange) * Time.deltaTime;
            if(moveMin > moveMinMax)
            {
                moveMin = moveMinMax;
            }
            
            moveAmountChange -= moveAmountChangeDecay * Time.deltaTime;
            
            if(moveAmountChange < moveAmountChangeMin)
            {
                moveAmountChange = moveAmountChangeMin;
            }

            float newX;
            
            if(useObjectToAvoid)
            {
                // Positive when the sprite is right of the target, so the translation pushes it
                // further away. z is matched to the target so the trigger can meet it.
                newX = transform.position.x - objectToAvoid.position.x;
                transform.position = new Vector3(transform.position.x, transform.position.y, objectToAvoid.position.z);
            }
            else
            {
                newX = transform.position.x - mousePos.x;
            }

            // Offsets smaller than moveMin are raised to ±moveMin, so a nearby target still gives
            // a push. Example: moveMin 0.3 and newX -0.1 become -0.3. An offset of exactly 0 stays
            // 0.
            if(newX < 0 && newX > -moveMin)
            {
                newX = -moveMin;
            }
            else if(newX > 0 && newX < moveMin)
            {
                newX = moveMin;
            }
            
            // The push scales with distance. Example: newX 2, moveAmount 3 and deltaTime 0.02 move
            // the sprite 0.12 units this frame.
            newX *= moveAmount * Time.deltaTime;
                
            transform.Translate(new Vector3(newX, 0, 0));
        }
        	
    }

    void OnTriggerEnter2D()
    {
        // Only the first hit of a round counts. Clearing restartTimer starts the wait before
        // Reset.
        if(enableMovement)
        {
            enableMovement = false;
            spriteRenderer.enabled = false;
            
            hitSound.Play();
            
            restartTimer = 0;
            historyText.text += "\n" + timerText.text;
        }
    }
    
}
