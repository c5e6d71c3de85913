using UnityEngine;

/// <summary>
/// Base of behaviours whose [ExposeProperty] properties the inspector shows and sets through their setters (the
/// Unity-wiki "Expose properties" helper); at run time it is a plain MonoBehaviour.
/// </summary>
public class ExposableMonobehaviour : MonoBehaviour
{
}
