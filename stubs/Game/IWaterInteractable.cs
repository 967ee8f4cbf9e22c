// Stand-in for the game's IWaterInteractable: something that handles water itself.
public interface IWaterInteractable { }
