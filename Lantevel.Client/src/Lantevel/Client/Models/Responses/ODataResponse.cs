namespace Lantevel.Client.Models.Responses;

/// <summary>
/// An OData collection answer: the rows are in "value".
/// </summary>
public class ODataResponse<T>
{
    public List<T> Value { get; set; } = [];
}
