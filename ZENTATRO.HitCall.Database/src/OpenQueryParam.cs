/// <summary>
/// Pairs one SQL statement with its positional parameters, so that QueryOpenTransaction can run it
/// inside a batch.
/// </summary>
public class OpenQueryParam
{
    public string SqlQuery {get; set;}
    private object[] _params;
    public object[] Params { get { return this._params; } }

    public OpenQueryParam(string query, params object[] param) {
        this.SqlQuery = query;
        this.SetParams(param);
    }

    public void SetParams(params object[] param) {
        this._params = param;
    }
}
