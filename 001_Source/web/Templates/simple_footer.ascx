<%@ Control Language="C#" %>
</table>
