using System.Text;

namespace GarsaNex.Util;

/// 以 JSON 提交请求并取回应答文本，不论 HTTP 状态
public sealed class HttpClientProvider(HttpClient client)
{
    /// 超时后取消请求，OperationCanceledException 向上抛出
    public async Task<string> PostJsonAsync(string url, string json, string authorization, TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        request.Headers.TryAddWithoutValidation("Authorization", authorization);
        using var response = await client.SendAsync(request, cts.Token);
        return await response.Content.ReadAsStringAsync(cts.Token);
    }
}
