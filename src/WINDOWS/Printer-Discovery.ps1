# Local helper for the MART portal's "Find local printers": answers each GET on http://localhost:17849/ with a JSON
# array of this computer's printer names, readable by pages of the portal, until it is stopped. Ends when the port is taken.
$origin='https://pos.lanmevik.example'
$listener=New-Object Net.HttpListener;$listener.Prefixes.Add('http://localhost:17849/')
try{$listener.Start()}catch{exit 1}
while($true){
 $context=$listener.GetContext();$response=$context.Response;$response.Headers['Access-Control-Allow-Origin']=$origin
 if($context.Request.HttpMethod -eq 'OPTIONS'){$response.Headers['Access-Control-Allow-Private-Network']='true'}
 else{$body=[Text.Encoding]::UTF8.GetBytes((ConvertTo-Json @(Get-Printer|ForEach-Object Name) -Compress));$response.ContentType='application/json';$response.OutputStream.Write($body,0,$body.Length)}
 $response.Close()
}
