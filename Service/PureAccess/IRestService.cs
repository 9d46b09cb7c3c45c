/*
 * Builds the RestSharp client, and requests that carry user and token cookies.
 */
using RestSharp;

namespace Melravia.PureAccess.ADPod.Service.PureAccess
{
    public interface IRestService
    {
        RestClient BuildRestClient();

        RestRequest BuildRequest(string resource, Method method, string userCookie, string tokenCookie);
    }
}
