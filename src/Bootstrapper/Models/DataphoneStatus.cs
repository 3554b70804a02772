/*
 * Positional record gathering one module's id and name, optional DLL and config locations, found
 * and missing config files, and a list of problem strings.
 */
using System.Collections.Generic;

namespace Bootstrapper.Models;

public record DataphoneStatus(
	string ModuleId,
	string Name,
	string? DllPath,
	string? DllVersion,
	string? ConfigFolder,
	List<DataphoneFileConfig> ConfigFiles,
	List<string> MissingConfigFiles,
	bool ConfigInsideModule,
	string? UnusedConfigCopy,
	string? ModuleConfigFolder,
	List<string> Problems);
