<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>Test framework</title>
</head>
<body>
    <div id="info"></div>
    <script type="text/javascript">document.getElementById('info').textContent = braneTra.Info.strUserName + ' @ ' + braneTra.Info.Company;</script>
</body>
</html>
