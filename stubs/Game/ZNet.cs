// Stand-in for the game's ZNet: the network time (seconds, advanced each frame).
using System;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private double m_netTime = 86400.0; // the world clock starts on day 1

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => m_netTime += Time.deltaTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
}
