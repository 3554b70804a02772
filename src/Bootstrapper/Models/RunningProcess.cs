/*
 * Identifies a process by id, name and path; record equality compares all three.
 */
namespace Bootstrapper.Models;

public record RunningProcess(int Id, string Name, string Path);
