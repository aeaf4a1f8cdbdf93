// Stand-in for the game's PlayerController: its static instance and the three speeds.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float MoveSpeed, SprintSpeed, CrouchSpeed;

    private void Awake() { instance = this; }
}
