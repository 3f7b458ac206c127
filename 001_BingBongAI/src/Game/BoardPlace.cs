namespace BingBongAI.Game;

using UnityEngine;

// Where every client drew this board.
internal readonly record struct BoardPlace(
	Vector3 Top,
	Vector3 Facing,
	float Scale,
	float Floor
);
