namespace BingBongAI.Game;

using System.Collections.Generic;
using UnityEngine;

// One board presented from a single score snapshot.
internal sealed record BoardState(
	Vector3 Anchor,
	Vector3 Facing,
	float Scale,
	System.Guid BingBong,
	float Elapsed,
	bool Final,
	IReadOnlyList<BoardPlayer> Players
);
