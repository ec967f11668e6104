namespace RenreRa.Domain.Enums;

public enum AdjustmentDirection { Increase, Decrease }

/// <summary>Block first: it is the column default.</summary>
public enum NegativeStockPolicy { Block, Allow }

/// <summary>WeightedAverage first: it is the column default; Fifo is the other branch of ValuationService.</summary>
public enum StockValuationMethod { WeightedAverage, Fifo }

public enum StockCostLayerSourceType { PurchaseInvoice, Adjustment, StockTransfer, Return, Opening }

public enum StockTxnType { PurchaseInvoice, PurchaseReturn, SalesIssue, SalesReturn, Adjustment, TransferIn, TransferOut }
