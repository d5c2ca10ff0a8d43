namespace QuameRo;

/// <summary>One validated invoice row, in the order InvoiceDraft.Parse passes it.</summary>
public sealed record InvoiceLine(int ItemId, int? StockId, decimal Quantity, decimal Fee, decimal Discount, decimal Addition, decimal Tax, decimal Duty, decimal Amount);
