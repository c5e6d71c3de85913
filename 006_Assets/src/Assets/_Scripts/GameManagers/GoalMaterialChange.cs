/*
 * Swaps one material slot of this object's mesh to the goal material when the ball reports a goal,
 * and puts the saved starting look back when the next round begins.
 */
using UnityEngine;

namespace Zalritor
{
public class GoalMaterialChange : MonoBehaviour
{
    public int matIndex;
    public Material goalMat;
    private Material origMat;

    private MeshRenderer renderer;
    private void Start()
    {
        renderer = GetComponent<MeshRenderer>();
        // A copy of the slot's starting material is kept so revertMat has an unchanged source,
        // since changeMat overwrites the live slot's properties in place.
        origMat = new Material(renderer.materials[matIndex]);
        if(SoccarBall.s)
        {
            SoccarBall.s.onGoal += changeMat;
            SoccarBall.s.onNextRound += revertMat;
        }
    }

    private void OnDisable()
    {
        // Removes the same handlers Start added, but only if the ball singleton still exists.
        if(SoccarBall.s)
        {
            SoccarBall.s.onGoal -= changeMat;
            SoccarBall.s.onNextRound -= revertMat;
        }
    }

    private void changeMat()
    {
        renderer.materials[matIndex].CopyPropertiesFromMaterial(goalMat);
    }

    private void revertMat()
    {
        renderer.materials[matIndex].CopyPropertiesFromMaterial(origMat);
    }
}
}
