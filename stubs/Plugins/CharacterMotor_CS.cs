// Stand-in for the CharacterMotor_CS script (C# port of the standard character motor): walks the character in the input direction, with gravity and jumping.
using UnityEngine;

public class CharacterMotor_CS : MonoBehaviour
{
    /// <summary>
    /// Direction to walk in, world space; its length (up to 1) scales the speed.
    /// </summary>
    public Vector3 inputMoveDirection = Vector3.zero;

    /// <summary>
    /// Jump while this is set and the character stands on the ground.
    /// </summary>
    public bool inputJump = false;

    public CharacterMotorMovement movement = new CharacterMotorMovement();

    [System.Serializable]
    public class CharacterMotorMovement
    {
        public float maxSpeed = 6f;
        public float gravity = 20f;
        public float jumpSpeed = 5f;
        public Vector3 velocity;
    }

    /// <summary>
    /// Moves through the CharacterController when there is one; without one the character only
    /// walks on its plane.
    /// </summary>
    private void Update()
    {
        Vector3 walk = Vector3.ClampMagnitude(inputMoveDirection, 1f) * movement.maxSpeed;
        CharacterController controller = GetComponent<CharacterController>();
        if (controller == null)
        {
            movement.velocity = walk;
            transform.position += movement.velocity * Time.deltaTime;
            return;
        }

        float vertical = movement.velocity.y;
        if (controller.isGrounded)
        {
            vertical = inputJump ? movement.jumpSpeed : 0f;
        }
        vertical -= movement.gravity * Time.deltaTime;
        movement.velocity = new Vector3(walk.x, vertical, walk.z);
        controller.Move(movement.velocity * Time.deltaTime);
    }
}
