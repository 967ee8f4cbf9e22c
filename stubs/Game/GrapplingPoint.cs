// Stand-in for the game's GrapplingPoint: where a grappling hook caught. The primary shot pulls its
// character in at once; the secondary (m_secondary) shot hangs it on the rope until Pull. The pull
// stops for good once it has gone 0.5 s without bringing the character closer; a rope longer than
// m_maxLength lets go.
using UnityEngine;

public class GrapplingPoint : MonoBehaviour
{
    public float m_maxLength = 30f;
    public bool m_secondary;
    public float m_pullSpeed = 12f;
    public bool m_attachToCharacters;

    private Character m_character;
    private float m_lastDist;
    private float m_breakingTime;
    private bool m_pulling;

    // A hook holds on anything but characters, unless it may attach to them.
    public bool CanAttach(GameObject go) => go != null && (m_attachToCharacters || go.GetComponent<Character>() == null);

    public void Activate(Character character)
    {
        m_character = character;
        m_breakingTime = 0f;
        m_lastDist = character != null ? Vector3.Distance(character.transform.position, transform.position) : 0f;
        if (!m_secondary) Pull();
    }

    public void Pull()
    {
        if (m_character == null) return;
        m_pulling = true;
        m_breakingTime = 0f;
    }

    public bool IsPulling() => m_pulling;

    private void Update()
    {
        if (m_character == null) return;
        float dist = Vector3.Distance(m_character.transform.position, transform.position);
        if (dist > m_maxLength)
        {
            Release();
            return;
        }
        if (m_pulling)
        {
            if (dist >= m_lastDist - 0.001f) m_breakingTime += Time.deltaTime;
            if (m_breakingTime > 0.5f) m_pulling = false;
            else
            {
                Rigidbody body = m_character.GetComponent<Rigidbody>();
                if (body != null) body.linearVelocity = (transform.position - m_character.transform.position).normalized * m_pullSpeed;
            }
        }
        m_lastDist = dist;
    }

    private void Release()
    {
        m_character = null;
        m_pulling = false;
        Destroy(gameObject);
    }
}
