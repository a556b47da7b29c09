using UnityEngine;
using TeldeTix;

public class SpoonBending : MonoBehaviour
{
    UnityEngine.Object spoon;

    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
