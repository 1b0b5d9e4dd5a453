/*
 * Keeps a short queue of spoken lines per character body and plays them one after another through
 * BastionAudio, moving the playing voice to the body's core position each frame.
 */
using RoR2;
using UnityEngine;
using System.Collections.Generic;

namespace IvoryBastion;

public sealed class BastionVoice : MonoBehaviour {
	private readonly Queue<string> pending = new();
	private CharacterBody body;
	private BastionPcmVoice current;
	internal static void Request(CharacterBody body, string line) {
		if (!body) return;
		BastionVoice voice = body.GetComponent<BastionVoice>() ?? body.gameObject.AddComponent<BastionVoice>();
		voice.body = body;
		// Only four lines can wait; a request made while four are already queued is dropped.
		if (voice.pending.Count < 4) voice.pending.Enqueue(line);
		voice.PlayNext();
	}
	private void Update() {
		PlayNext();
		if (body) BastionAudio.PositionVoice(current, body.corePosition);
	}
	private void PlayNext() {
		if ((current != null && !current.Stopped) || pending.Count == 0 || !body) return;
		current = BastionAudio.Cue(pending.Dequeue(), body.corePosition, 1f, 1f, true);
	}
	private void OnDestroy() { current?.Dispose(); pending.Clear(); }
}
