/*
 * Positional record holding a single list of strings, DiscardFiles.
 */
using System.Collections.Generic;

namespace Bootstrapper.Models;

public record DowngradeConfig(
	List<string> DiscardFiles);
