// Temporary placeholders of game-world's types until their stand-ins land (to be deleted).
using UnityEngine;

public class ItemDataSO : ScriptableObject
{
    public string itemID;
    public bool isScrapItem;
    public float spawnForwardOffset;
    public bool disableGravityOnSpawn;
    public bool applyRandomImpulse;
}

public class FirstPersonController : MonoBehaviour
{
}

public class PickableItem : MonoBehaviour
{
    public void DisableGravity() { }
    public void ServerApplyForce(Vector3 force) { }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager Instance;
    public PickableItem ServerInstantiatePickableItem(string id, int count, Vector3 position) => null;
}
