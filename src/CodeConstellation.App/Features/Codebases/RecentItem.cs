/*
 * Pairs a stored recent entry with a boolean Exists flag.
 */
using CodeConstellation.Core.Storage;

namespace CodeConstellation.App.Features.Codebases;

public sealed record RecentItem(RecentEntry Entry, bool Exists);
