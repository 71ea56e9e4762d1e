/*
 * Sends count GET requests to one URL together, polls them each second until all are done, then
 * logs every exception or response body.
 */
using UnityEngine; 
using System.Collections;
using System.Collections.Generic;
using HTTP;

public class KeepAlive : MonoBehaviour {
	string url = "http://test-server.example:1337/";
	public int count = 30;
	
	// Use this for initialization
	IEnumerator Start () {
		List<Request> requests = new List<Request>();

		// Counts count down to zero, so a value of zero or less sends nothing.
		while(count > 0) {
			count--;
			Request r = new Request("GET", url);
			r.Send();
			requests.Add(r);
		}

		while(true) {
			bool done = true;
			foreach(Request r in requests) {
				done &= r.isDone;
				if(r.exception != null) {
					Debug.Log(r.exception.ToString());
				}
			}
			
			// Waits before checking done, so even finished requests cost one second.
			yield return new WaitForSeconds(1); 
			if(done) {
				break;
			}
		}

		foreach(Request r in requests) {
			if(r.exception != null) {
				Debug.Log(r.exception.ToString()); 
			} else {
				Debug.Log(r.response.Text);
			}
		}

		Debug.Log("Finished.");
	}
}
