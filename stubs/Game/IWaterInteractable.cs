// Stand-in for the game's IWaterInteractable: something that handles water itself.
using UnityEngine;

public interface IWaterInteractable
{
    Transform GetTransform();
}
