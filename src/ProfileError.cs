/*
 * Exception type carrying only a message, with no extra data.
 */
using System;

namespace Altevio;

internal sealed class ProfileError(string message) : Exception(message);
