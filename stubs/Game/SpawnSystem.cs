// Stand-in for the game's SpawnSystem: counting the live creatures of a prefab around a point.
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    // maxRange 0 counts everywhere; procreationOnly counts only those ready to procreate.
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        if (prefab == null) return 0;
        string name = prefab.name;
        int count = 0;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character.gameObject == prefab || (ZNetScene.instance != null && ZNetScene.instance.IsPrefab(character.gameObject)) || Utils.GetPrefabName(character.gameObject) != name) continue;
            if (maxRange > 0f && Vector3.Distance(center, character.transform.position) > maxRange) continue;
            BaseAI ai = character.GetBaseAI();
            if (eventCreaturesOnly && (ai == null || !ai.m_eventCreature)) continue;
            if (procreationOnly)
            {
                Procreation procreation = character.GetComponent<Procreation>();
                if (procreation == null || !procreation.ReadyForProcreation()) continue;
            }
            count++;
        }
        return count;
    }
}
