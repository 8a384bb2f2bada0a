/*
 * Entry kinds, and risk levels rising from Normal to Critical.
 */
namespace Cytezo.Core.Models;

public enum FileTypeKind { Folder, Archive, OtherFile }
public enum RiskLevel { Normal, Caution, Protected, Critical }
