namespace Lantevel.Client.PELRELOR.Dtos
{
    /// <summary>
    /// One page of the signed-in user's credit transactions. Like CreditTransactionItemDto, the
    /// serializer's naming options decide the JSON names.
    /// </summary>
    public class CreditTransactionHistoryDto
    {
        public List<CreditTransactionItemDto> Items { get; set; } = new();

        public int Page { get; set; }

        public int PageSize { get; set; }

        public int TotalCount { get; set; }

        public int TotalPages { get; set; }
    }
}
