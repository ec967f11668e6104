/*
 * Fixed asset depreciation methods, lifecycle states and disposal kinds.
 */
namespace RenreRa.Domain.Enums;

public enum DepreciationMethod { StraightLine, DecliningBalance }

public enum FixedAssetStatus { Draft, Active, FullyDepreciated, Disposed }

public enum AssetDisposalType { Sold, Scrapped, WrittenOff }
