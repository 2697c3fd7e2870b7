// Stand-in for the game's Interactable and Hoverable: what a player can use (E) and what shows text when looked at.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}
