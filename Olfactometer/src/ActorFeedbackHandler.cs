using System;

namespace Olfactometer
{
	/// <summary>
	/// Delegate to receive feedback from actor hardware
	/// </summary>
	public delegate void ActorFeedbackHandler(ActorFeedbackEventArgs e);
}
