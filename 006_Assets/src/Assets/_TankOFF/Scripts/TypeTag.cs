using UnityEngine;
using Zalritor;

namespace Zalritor {
// Matching Bullet and Tank each have Type object of same type.
public class TypeTag : MonoBehaviour {
	public PentityType type;
} // class

} // Zalritor
