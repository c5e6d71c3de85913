/*
 * Picks a skinned mesh's main and emission textures from a color name: "blue" in any letter case
 * selects index 0, and any other name selects index 1.
 */
using UnityEngine;

namespace Zalritor
{
  public class SkinnedColor : MonoBehaviour
  {
    public UnityEngine.Texture[] colorTextures;
    public UnityEngine.Texture[] emissiveTextures;
    private SkinnedMeshRenderer skinRenderer;

    public void setNameColor(string colorName)
    {
      skinRenderer = GetComponent<SkinnedMeshRenderer>();
      
      skinRenderer.material.mainTexture = (colorName.ToLower() == "blue") ? colorTextures[0] : colorTextures[1];
      
      // The emission map changes only when emissive textures are supplied; otherwise it is left as
      // it was.
      if(emissiveTextures.Length > 0)
      {
        skinRenderer.material.SetTexture("_EmissionMap", (colorName.ToLower() == "blue") ? emissiveTextures[0] : emissiveTextures[1]);
      }
    }

  }
}
