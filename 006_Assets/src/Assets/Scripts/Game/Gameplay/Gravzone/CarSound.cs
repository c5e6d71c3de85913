using UnityEngine;

namespace Zalritor {
/// <summary>
/// A car's engine effects sounds (mgTank plays them): the jump jets and the turbo loop while they run,
/// a splash when the car lands in water.
/// </summary>
public class CarSound : MonoBehaviour {
    public AudioClip jumpClip;
    public AudioClip turboClip;
    public AudioClip splashClip;
    public float splashVol = 1f;

    AudioSource jumpSrc;
    AudioSource turboSrc;

    void Awake() {
        jumpSrc = gameObject.AddComponent<AudioSource>();
        turboSrc = gameObject.AddComponent<AudioSource>();
    }

    public void jump() {
        startLoop(jumpSrc, jumpClip);
    }

    public void stopJump() {
        jumpSrc.Stop();
    }

    public void startTurbo() {
        startLoop(turboSrc, turboClip);
    }

    public void stopTurbo() {
        turboSrc.Stop();
    }

    public void splash() {
        if (splashClip) {
            jumpSrc.PlayOneShot(splashClip, splashVol * Game.s.sfxVol);
        }
    }

    void startLoop(AudioSource src, AudioClip clip) {
        if (!clip || src.isPlaying) {
            return;
        }
        src.clip = clip;
        src.loop = true;
        src.Play();
    }
}
}
