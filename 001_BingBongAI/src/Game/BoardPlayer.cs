namespace BingBongAI.Game;

// One player's live contest state.
internal sealed record BoardPlayer(string Name, int Colour, int Made, int Shots, int Streak);
